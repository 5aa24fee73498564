using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

/// <summary>
/// 会话右键 / 「更多」菜单：重命名、移到项目、移出项目、删除。聊天面板与侧栏共用。
/// onMove 收到目标容器 ID（"" = 移出项目）和成功提示文字。
/// </summary>
public static class ConvContextMenu
{
    public static ContextMenu Build(Conversation conv, List<Project> projects,
        Action onRename, Action onDelete, Action<string, string> onMove,
        UIElement placementTarget, PlacementMode placement = PlacementMode.MousePoint)
    {
        var menu = new ContextMenu { PlacementTarget = placementTarget, Placement = placement };
        menu.Items.Add(Item("重命名", onRename));

        // 当前所在项目不再列为目标
        var targets = projects.Where(p => p.Id != (conv.ContainerId ?? "")).ToList();
        // A conversation outside any project has a null ContainerId, compared as "", so every
        // project is offered. With no target left, the submenu is omitted.
        if (targets.Count > 0)
        {
            var moveTo = new MenuItem { Header = "移到项目" };
            foreach (var p in targets)
                moveTo.Items.Add(Item(p.Name, () => onMove(p.Id, $"已移到「{p.Name}」")));
            menu.Items.Add(moveTo);
        }
        // Shown only for a conversation inside a project. The empty target ID tells onMove to take
        // it out.
        if (!string.IsNullOrEmpty(conv.ContainerId))
            menu.Items.Add(Item("移出项目", () => onMove("", "已移出项目")));

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("删除", onDelete));
        return menu;
    }

    private static MenuItem Item(string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }
}
