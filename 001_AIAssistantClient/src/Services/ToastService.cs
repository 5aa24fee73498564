/*
 * Shows Windows toast notifications under one fixed AppUserModelID. InitProcessIdentity binds the
 * process to that ID through shell32. Each Show method builds toast XML with ToastContentBuilder,
 * reloads it into a WinRT XmlDocument, attaches an Activated handler and shows it through a
 * notifier created for the same ID. Every Show method catches and logs its own errors rather than
 * throwing, and callback exceptions are logged inside their handlers. The update toast calls the
 * Action stored by RegisterActivator instead of one passed with the call.
 */
using System;
using System.Runtime.InteropServices;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Microsoft.Toolkit.Uwp.Notifications;

namespace AIAssistantClient.Services;

/// <summary>
/// Windows Toast 通知服务。
/// 通过 AUMID 绑定应用身份，让通知以应用名 + 图标显示。
/// </summary>
public static class ToastService
{
    /// <summary>安装器给快捷方式盖的是同一个 ID（InstallService.ToastAumId），两边必须一致。</summary>
    public const string AumId = "SWork.AIAssistantClient";

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a thrown exception, which
    /// InitProcessIdentity catches and logs.
    /// </summary>
    [DllImport("shell32.dll", PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appId);

    /// <summary>
    /// Only one callback is kept, and a later RegisterActivator replaces it. It is read when the
    /// toast is clicked, so registering after ShowUpdateReady still works if it happens before the
    /// click.
    /// </summary>
    private static Action? _onInstallUpdate;

    // ── Public API ──

    /// <summary>进程启动最早期调用：把进程绑定到 AIAssistantClient AUMID</summary>
    public static void InitProcessIdentity()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AumId);
            Logger.Info("[Toast] 进程 AUMID 已设置 " + AumId);
        }
        catch (Exception ex) { Logger.Warn("[Toast] 设置 AUMID 失败: " + ex.Message); }
    }

    /// <summary>
    /// 注册 Toast 激活回调。
    /// 当用户点击"立即安装"按钮时，会调用传入的 Action。
    /// </summary>
    public static void RegisterActivator(Action onInstallUpdate)
    {
        _onInstallUpdate = onInstallUpdate;
    }

    /// <summary>可视化任务台条目的正文本提醒通知。</summary>
    public static void ShowTaskBoardNotice(string title, string body, string? source, string? taskId, Action? onActivated)
    {
        try
        {
            var content = new ToastContentBuilder()
                .AddArgument("action", "open_task_board")
                .AddText(title)
                .AddText(body)
                .GetToastContent();

            var doc = new XmlDocument();
            // The builder's XML string is parsed into the WinRT XmlDocument type, which the
            // ToastNotification constructor takes.
            doc.LoadXml(content.GetContent());
            var toast = new ToastNotification(doc);
            if (!string.IsNullOrEmpty(taskId))
            {
                // Tags longer than 64 characters are cut to the first 64; for example, an
                // 80-character id keeps characters 0–63. A null or empty id leaves both Tag and
                // Group unset.
                toast.Tag = taskId.Length > 64 ? taskId[..64] : taskId;
                // With Tag and Group set, a later notice for the same id replaces the earlier one
                // in the notification center instead of stacking beside it.
                toast.Group = "task_board";
            }
            toast.Activated += (_, _) =>
            {
                // The callback runs inside try, so an exception from it is logged rather than
                // escaping the notification event.
                try { onActivated?.Invoke(); }
                catch (Exception ex) { Logger.Warn("[Toast] 任务台提醒激活回调异常: " + ex.Message); }
            };
            // A new notifier is created for each toast, and any failure here is logged by the
            // outer catch.
            ToastNotificationManager.CreateToastNotifier(AumId).Show(toast);
            Logger.Info($"[Toast] 任务台提醒已发送：{title} / {body} source={source ?? "-"} taskId={taskId ?? "-"}");
        }
        catch (Exception ex) { Logger.Warn("[Toast] 显示任务台提醒失败: " + ex.Message); }
    }

    /// <summary>CloudDoc @ 提及通知：点击直接打开对应文档面板。</summary>
    public static void ShowDocMention(string title, string body, string? mentionId, Action? onActivated)
    {
        try
        {
            var content = new ToastContentBuilder()
                .AddArgument("action", "open_doc_mention")
                .AddText(title)
                .AddText(body)
                .GetToastContent();

            var doc = new XmlDocument();
            doc.LoadXml(content.GetContent());
            var toast = new ToastNotification(doc);
            if (!string.IsNullOrEmpty(mentionId))
            {
                // Same 64-character cut and replacement rule as task-board notices, under the
                // "doc_mention" group.
                toast.Tag = mentionId.Length > 64 ? mentionId[..64] : mentionId;
                toast.Group = "doc_mention";
            }
            toast.Activated += (_, _) =>
            {
                try { onActivated?.Invoke(); }
                catch (Exception ex) { Logger.Warn("[Toast] 云文档提及激活回调异常: " + ex.Message); }
            };
            ToastNotificationManager.CreateToastNotifier(AumId).Show(toast);
            Logger.Info($"[Toast] 云文档提及已发送：{title} mentionId={mentionId ?? "-"}");
        }
        catch (Exception ex) { Logger.Warn("[Toast] 显示云文档提及失败: " + ex.Message); }
    }

    /// <summary>
    /// 分身模式——联系人 AI 起草好了一条外发身份消息，待用户审核的通知。
    /// 点击通知跳转到“分身发送”面板并自动弹出审核卡片。
    /// </summary>
    public static void ShowPersonaDraft(string title, string body, string? draftId, Action? onActivated)
    {
        try
        {
            var content = new ToastContentBuilder()
                .AddArgument("action", "open_persona_matter")
                .AddText(title)
                .AddText(body)
                .GetToastContent();

            var doc = new XmlDocument();
            doc.LoadXml(content.GetContent());

            var toast = new ToastNotification(doc);
            if (!string.IsNullOrEmpty(draftId))
            {
                // Draft ids get the same cut to 64 characters and are grouped under
                // "persona_draft".
                toast.Tag = draftId.Length > 64 ? draftId[..64] : draftId;
                toast.Group = "persona_draft";
            }
            toast.Activated += (_, _) =>
            {
                try { onActivated?.Invoke(); }
                catch (Exception ex) { Logger.Warn("[Toast] 分身草稿激活回调异常: " + ex.Message); }
            };

            ToastNotificationManager.CreateToastNotifier(AumId).Show(toast);
            Logger.Info("[Toast] 分身草稿已发送：" + title + " draftId=" + (draftId ?? "-"));
        }
        catch (Exception ex) { Logger.Warn("[Toast] 显示分身草稿通知失败: " + ex.Message); }
    }

    /// <summary>分身对话——用户与其分身对话结束时主程序自动发给他自己的通知。
    /// 点击通知跳转到“分身对话”面板。</summary>
    public static void ShowPersonaTalk(string title, string body, Action? onActivated)
    {
        try
        {
            var content = new ToastContentBuilder()
                .AddArgument("action", "open_persona_talk")
                .AddText(title)
                .AddText(body)
                .GetToastContent();

            var doc = new XmlDocument();
            doc.LoadXml(content.GetContent());

            // Only a Group is set, with no Tag, so each persona-talk toast appears separately
            // instead of replacing the last one.
            var toast = new ToastNotification(doc) { Group = "persona_talk" };
            toast.Activated += (_, _) =>
            {
                try { onActivated?.Invoke(); }
                catch (Exception ex) { Logger.Warn("[Toast] 分身对话激活回调异常: " + ex.Message); }
            };

            ToastNotificationManager.CreateToastNotifier(AumId).Show(toast);
            Logger.Info("[Toast] 分身对话通知已发送：" + title);
        }
        catch (Exception ex) { Logger.Warn("[Toast] 显示分身对话通知失败: " + ex.Message); }
    }

    /// <summary>
    /// 有新版本更新时推送 Toast 通知（含安装按钮）。
    /// 点击通知或按钮后，调用已注册的安装回调。
    /// </summary>
    public static void ShowUpdateReady(string version)
    {
        try
        {
            var content = new ToastContentBuilder()
                .AddArgument("action", "install_update")
                .AddText("有新版本可更新")
                .AddText("新版本 " + version + " 已就绪，点击安装")
                .AddButton(new ToastButton()
                    .SetContent("立即安装")
                    .AddArgument("action", "install_update"))
                .GetToastContent();

            var doc = new XmlDocument();
            doc.LoadXml(content.GetContent());

            var toast = new ToastNotification(doc);
            // The toast body and the 立即安装 button carry the same argument, so a click on either one
            // raises this single event.
            toast.Activated += (_, _) =>
            {
                try
                {
                    // Uses whatever callback RegisterActivator stored at click time; with none
                    // registered, the click does nothing.
                    _onInstallUpdate?.Invoke();
                }
                catch (Exception ex)
                {
                    Logger.Warn("[Toast] 激活回调异常: " + ex.Message);
                }
            };

            ToastNotificationManager.CreateToastNotifier(AumId).Show(toast);
            Logger.Info("[Toast] 更新就绪 Toast 已发送 v" + version);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Toast] 显示更新 Toast 失败: " + ex.Message);
        }
    }
}
