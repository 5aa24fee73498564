/*
 * Decides which working folder a native file or command action may touch, keyed to the session
 * that issued the call rather than whichever session is current. WorkingFolderOf turns a
 * conversation's web URL, container id, container folder and folder path into a
 * ConversationFolder, using the caller's projectLookup for container ids. Resolve then combines
 * the call's session id, a scheduled-task lookup and that ConversationFolder into a FolderBinding.
 * It uses the interactive folder only when no conversation information was passed and the session
 * is the current one. DenyReason turns an Unresolved binding into a refusal message, but only for
 * actions listed in LocalFileActions.
 */
using System.Collections.Generic;

namespace AIAssistantClient.Services;

/// <summary>
/// 会话⇄本机执行的客户端约束：本机文件/命令动作必须落在「拉起这次调用的那个会话」
/// 的文件夹里，绝不能落在当前会话（可能是另一个引擎的会话）的文件夹里。
///
/// <para>本类是纯逻辑（无 WPF / 窗口 / 网络依赖），所以可单独测试。</para>
/// </summary>
public sealed record FolderBinding(FolderBindingKind Kind, string? Folder, string? Reason)
{
    /// <summary>会话已判明，但没有工作文件夹。</summary>
    public static readonly FolderBinding NoFolder = new(FolderBindingKind.NoFolder, null, null);

    public static FolderBinding ForFolder(string folder) => new(FolderBindingKind.Folder, folder, null);

    public static FolderBinding Unresolved(string reason) => new(FolderBindingKind.Unresolved, null, reason);
}

/// <summary>
/// Known false means ownership could not be determined. Known true with a null Folder means the
/// conversation definitely has no folder, and Of maps an empty string to null so both count the
/// same.
/// </summary>
public sealed record ConversationFolder(bool Known, string? Folder, string? Reason)
{
    /// <summary>会话归属判明并附带其工作文件夹。<paramref name="folder"/> 空表示确无文件夹。</summary>
    public static ConversationFolder Of(string? folder) => new(true, string.IsNullOrEmpty(folder) ? null : folder, null);

    /// <summary>归属判不出 —— 绝不代入全局文件夹。</summary>
    public static ConversationFolder Unknown(string reason) => new(false, null, reason);
}

public static class NativeCallScope
{
    /// <summary>携带本地 session id 的请求头。</summary>
    public const string SessionHeader = "X-SWork-Session-Id";

    /// <summary>「这次调用没有会话」的哨兵值 —— 区别于未携带（上下文未注入）。</summary>
    public const string MissingSession = "(none)";

    /// <summary>
    /// 判定「这次归属于哪个会话」的工作文件夹。
    /// </summary>
    public static ConversationFolder WorkingFolderOf(
        string? webUrl, string? containerId, string? containerFolderPath, string? folderPath,
        System.Func<string, (bool, string?)> projectLookup)
    {
        // A conversation with a web URL counts as known but folderless before any container or
        // folder path is looked at, so it never gets a local folder.
        if (!string.IsNullOrEmpty(webUrl))
        {
            return ConversationFolder.Of(null);
        }

        if (!string.IsNullOrEmpty(containerId))
        {
            // A null lookup is treated as "project not found", which leads to containerFolderPath
            // or to Unknown.
            var (projectKnown, projectFolder) = projectLookup is null
                ? (false, (string?)null)
                : projectLookup(containerId);

            // A known project with an empty folder matches neither this branch nor the next one,
            // so it falls through to folderPath at the end.
            if (projectKnown && !string.IsNullOrEmpty(projectFolder))
            {
                // 项目优先：采纳绑定项目的文件夹。
                return ConversationFolder.Of(projectFolder);
            }

            // 本机查不到这个容器：退回容器自报的 folder_path，没有就判不出，绝不代入全局文件夹。
            if (!projectKnown)
            {
                if (!string.IsNullOrEmpty(containerFolderPath))
                {
                    return ConversationFolder.Of(containerFolderPath);
                }

                // Only the first 8 characters go into the message; ids of 8 or fewer characters
                // are shown whole.
                var shortContainerId = containerId.Length > 8 ? containerId[..8] : containerId;
                return ConversationFolder.Unknown($"本机项目列表里查不到这个会话所属的项目 {shortContainerId}，判不出它的工作文件夹，已拒绝执行本机文件/命令操作，没有改用其它文件夹。");
            }
        }

        // Reached when there is no container, or when the container's project is known but has no
        // folder; an empty folderPath gives a known folderless result, not an unknown one.
        return string.IsNullOrEmpty(folderPath) ? ConversationFolder.Of(null) : ConversationFolder.Of(folderPath);
    }

    /// <summary>
    /// 主解析。<paramref name="scheduled"/> 是已登记的定时任务会话（<see cref="ScheduledTaskFolders"/>）：
    /// 它同时是「这是一个定时会话」的证据与它自己的唯一事实，<paramref name="conversationFolder"/> 不得越过它。
    /// </summary>
    public static FolderBinding Resolve(
        string? sessionId, (bool Known, string? Folder) scheduled,
        ConversationFolder conversationFolder,
        string? currentSessionId, string? interactiveFolder)
    {
        // Null and whitespace-only ids trim to empty, and the MissingSession sentinel is rejected
        // the same way, so neither can later match currentSessionId.
        var sid = (sessionId ?? "").Trim();
        if (sid.Length == 0 || sid == MissingSession)
        {
            return FolderBinding.Unresolved("这次本机调用没有携带 session_id，无法确定它属于哪个会话的文件夹，已拒绝执行本机文件/命令操作。");
        }

        var shortSid = sid.Length > 8 ? sid[..8] : sid;

        // 定时任务会话：登记的工作文件夹是它的唯一事实。没登记文件夹就判绑不出，绝不回落到全局工作文件夹。
        if (scheduled.Known)
        {
            // A registered scheduled session overrides conversationFolder entirely: a registration
            // with an empty folder is refused even if the conversation has a known folder.
            return string.IsNullOrEmpty(scheduled.Folder)
                ? FolderBinding.Unresolved($"定时任务会话 {shortSid} 没有绑定工作文件夹，已拒绝执行本机文件/命令操作，没有改用其它文件夹。")
                : FolderBinding.ForFolder(scheduled.Folder!)
            ;
        }

        // 会话归属未知不等于确定没有 —— 不得落回当前会话。
        if (conversationFolder is { Known: false } unknown)
        {
            // The reason built by WorkingFolderOf is passed through; the generic text is used only
            // when Reason is null.
            return FolderBinding.Unresolved(unknown.Reason ?? $"判不出会话 {shortSid} 的工作文件夹。");
        }

        if (conversationFolder is { Known: true, Folder: { } own })
        {
            return FolderBinding.ForFolder(own);
        }

        // Known with a null Folder is a determined folderless conversation, so it yields NoFolder
        // rather than a refusal.
        if (conversationFolder is not null)
        {
            return FolderBinding.NoFolder;
        }

        // Reached only when conversationFolder is null; the interactive folder then applies only
        // if the ids match exactly under ordinal comparison.
        if (string.Equals(sid, currentSessionId, System.StringComparison.Ordinal))
        {
            return string.IsNullOrEmpty(interactiveFolder) ? FolderBinding.NoFolder
                : FolderBinding.ForFolder(interactiveFolder)
            ;
        }

        // A session that is not current and has no folder information is refused rather than given
        // the interactive folder.
        return FolderBinding.Unresolved($"本机找不到会话 {shortSid} 的工作文件夹，已拒绝执行本机文件/命令操作，没有改用其它文件夹。");
    }

    /// <summary>
    /// 这个 AI 动作是不是「落在文件夹里的本机操作」。只这些动作受安全帽约束。
    /// </summary>
    public static readonly IReadOnlySet<string> LocalFileActions = new HashSet<string>(System.StringComparer.Ordinal)
    {
        // 规范名
        "file_read", "file_write", "file_edit", "file_list", "file_search",
        "file_move", "file_delete", "dir_create", "file_scan", "file_organize_apply",
        "shell_exec", "officecli", "office_editor", "oss_upload", "file_download", "project_memory_append",
        "open_file", "reveal_file", "read_excel", "write_excel",
        // 旧版别名：不放进来的话 file_write/shell_exec 这类高危文件/命令操作会绕过 session 绑定。
        "read_file", "write_file", "list_files", "move_file", "delete_file",
    };

    /// <summary>要不要拒绝执行，以及拒绝原因。<c>null</c> = 放行。</summary>
    public static string? DenyReason(string action, FolderBinding binding, bool documentEditorOwned = false)
    {
        // 由文档编辑器托管的 Office 文档编辑直接放行。
        if (action == "office_editor" && documentEditorOwned)
            return null;
        // 只拒绝判不出文件夹的本机文件/命令动作。
        if (binding is null || binding.Kind != FolderBindingKind.Unresolved || !LocalFileActions.Contains(action))
            return null;
        // Reached only for an Unresolved binding on a listed action, so resolved bindings,
        // including NoFolder, are allowed through.
        return binding.Reason;
    }
}
