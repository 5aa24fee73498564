namespace AIAssistantClient.Models;

/// <summary>
/// 侧边栏会话行「是否打开」的判定（无 WPF 依赖，利于单测）。
/// </summary>
public static class SidebarConvOpenGate
{
    /// <summary>
    /// MouseDown 阶段用：按下的行会话 id；若已是选中行则返回 null（不打开）。
    /// </summary>
    public static string? SessionToOpenOnPress(string? pressedRowSessionId, string? selectedRowSessionId)
    {
        // An empty or null pressed id never opens anything.
        if (string.IsNullOrEmpty(pressedRowSessionId))
            return null;
        // Pressing the row that is already selected does nothing. Opening a new row is left to
        // this press handler rather than the selection change.
        return pressedRowSessionId == selectedRowSessionId ? null : pressedRowSessionId;
    }

    /// <summary>
    /// SelectionChanged 阶段用：仅当左键未按下时返回新选中行会话 id。
    /// </summary>
    public static string? SessionToOpenOnSelectionChanged(
        string? selectedRowSessionId, bool leftButtonDown)
    {
        // An empty or null selected id never opens anything.
        if (string.IsNullOrEmpty(selectedRowSessionId))
            return null;
        // While the left button is down, the press handler owns the open, so a mouse selection is
        // not opened twice. Keyboard selection opens here.
        return leftButtonDown ? null : selectedRowSessionId;
    }
}
