using System.Windows;

namespace AIAssistantClient.Helpers;

/// <summary>本机义体文件夹的选择框。</summary>
public static class PersonaLocalFolderPicker
{
    /// <summary>模态弹出选文件夹；取消返回 null。</summary>
    public static string? Pick(Window owner)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择要同步的本机文件夹", Multiselect = false };
        // ShowDialog returns bool?. Only true counts as a pick.
        return dlg.ShowDialog(owner) == true ? dlg.FolderName : null;
    }
}
