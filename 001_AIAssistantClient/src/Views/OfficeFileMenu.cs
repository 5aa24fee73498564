/*
 * Builds the Office file drop-down shown under an anchor element: it creates Word, Excel or
 * PowerPoint files through a save dialog, picks existing documents to open, and lists recently
 * opened files. The recent-file history is one JSON file under local application data, split by an
 * account scope hash, and it is read and written on the thread pool. A created file is written
 * first, then remembered, then passed to an opener. If opening fails after the save, the user only
 * gets a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

internal static class OfficeFileMenu
{
    private static string HistoryFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIAssistantClient", "office-recent.json");
    /// <summary>
    /// Hashes the tenant code and user id joined by a newline, falling back to "local" and the OS
    /// user name. Each account therefore gets its own history. It is recomputed on every access, so
    /// callers can compare it to notice an account switch.
    /// </summary>
    private static string Scope => OfficeLocalFile.Hash(System.Text.Encoding.UTF8.GetBytes((OfficeEditorRegistry.Config?.TenantCode ?? "local") + "\n" + (OfficeEditorRegistry.Config?.UserUnionId ?? Environment.UserName)));
    internal static void Remember(string path)
    {
        // The scope is read here before the background task starts, so the entry is filed under
        // the account that was active at the call.
        string scope = Scope;
        // Fire-and-forget: only faults are logged, so a failed history write never reaches the
        // caller.
        _ = Task.Run(() => OfficeWorkspaceFiles.Remember(HistoryFile, scope, path)).ContinueWith(t => { if (t.Exception != null) Logger.Warn("[OfficeEditor] 最近文件未记住："+t.Exception.GetBaseException().Message); }, TaskContinuationOptions.OnlyOnFaulted);
    }
    internal static async void Show(FrameworkElement anchor, AppState state, Action<string>? open = null, string? directory = null)
    {
        Window? owner = Window.GetWindow(anchor);
        Action<string> openCreated = CreatedFileOpener(owner, state, open);
        open ??= owner is FilePreviewWindow preview ? (Action<string>)preview.OpenCreatedFile : path => _ = OfficeEditorRegistry.OpenInChatAsync(path);
        ContextMenu menu = new() { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        MenuItem create = new() { Header = "新建文件" };
        menu.Items.Add(create);
        MenuItem pick = new() { Header = "打开文件…" };
        pick.Click += (_, _) => PickOpen(anchor, open);
        menu.Items.Add(pick);
        MenuItem independent = new() { Header = "在独立窗口打开…" };
        independent.Click += (_, _) => PickOpen(anchor, path => FilePreviewWindow.OpenOffice(state, path));
        menu.Items.Add(independent);
        MenuItem word = new() { Header = "新建 Word 文档…" };
        word.Click += async (_, _) => await CreateFile("新建文档.docx", "Word 文档|*.docx", OfficeWorkspaceFiles.CreateWordAsync);
        create.Items.Add(word);
        MenuItem excel = new() { Header = "新建 Excel 表格…" };
        excel.Click += async (_, _) => await CreateFile("新建表格.xlsx", "Excel 工作簿|*.xlsx", OfficeWorkspaceFiles.CreateWorkbookAsync);
        create.Items.Add(excel);
        MenuItem presentation = new() { Header = "新建 PPT 演示文稿…" };
        presentation.Click += async (_, _) => await CreateFile("新建演示文稿.pptx", "PowerPoint 演示文稿|*.pptx", OfficeWorkspaceFiles.CreatePresentationAsync);
        create.Items.Add(presentation);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "最近打开", IsEnabled = false });
        MenuItem loading = new() { Header = "正在读取…", IsEnabled = false };
        menu.Items.Add(loading);
        // The menu opens at once with a disabled loading item, and the recent list fills in after
        // the background read.
        menu.IsOpen = true;
        try
        {
            string scope = Scope;
            IReadOnlyList<OfficeWorkspaceFiles.Recent> items = await Task.Run(() => OfficeWorkspaceFiles.List(HistoryFile, scope));
            // If the account changed during the read, the menu closes rather than show another
            // account's files.
            if (scope != Scope) { menu.IsOpen = false; return; }
            menu.Items.Remove(loading);
            if (items.Count == 0) menu.Items.Add(new MenuItem { Header = "暂无最近打开的文件", IsEnabled = false });
            foreach (OfficeWorkspaceFiles.Recent recent in items)
            {
                string path = recent.Path;
                // Underscores are doubled because a WPF header treats a single underscore as an
                // access-key marker. For example, "a_b.docx" is set as "a__b.docx" and displays
                // unchanged.
                MenuItem item = new() { Header = Path.GetFileName(path).Replace("_", "__"), ToolTip = path };
                item.Click += (_, _) => open(path);
                menu.Items.Add(item);
            }
        }
        catch (Exception ex) { loading.Header = "最近打开的文件暂不可用"; Logger.Warn("[OfficeEditor] 最近文件不可用："+ex.Message); }
        async Task CreateFile(string name, string filter, Func<string, string?, Task> create)
        {
            menu.IsOpen = false;
            Microsoft.Win32.SaveFileDialog dialog = new() { FileName = name, DefaultExt = Path.GetExtension(name), Filter = filter, OverwritePrompt = true };
            if (directory != null) dialog.InitialDirectory = directory;
            string? baseline = null;
            // FileOk runs before the dialog closes. Setting Cancel keeps the dialog open so the
            // user can choose another name. A path held by an open editor is refused, and
            // otherwise a baseline of the chosen file is recorded for the create call.
            dialog.FileOk += (_, args) =>
            {
                try
                {
                    if (OfficeEditorRegistry.IsHeld(Path.GetFullPath(dialog.FileName)))
                        throw new IOException("该文件正在编辑，请选择其他文件名，避免覆盖未保存内容");
                    baseline = OfficeWorkspaceFiles.CreateBaseline(dialog.FileName);
                }
                catch (Exception ex) { args.Cancel = true; MessageBox.Show(owner!, ex.Message, "无法新建文件", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            if (dialog.ShowDialog(owner) != true) return;
            try
            {
                // Passes the baseline captured in FileOk along with the path. Exceptions from
                // writing the file end up in the message box below.
                await CreateAndOpenAsync(dialog.FileName, path => create(path, baseline), openCreated, state);
            }
            catch (Exception ex) { MessageBox.Show(owner!, "未新建文件："+ex.Message, "新建文件", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
    private static async Task CreateAndOpenAsync(string path, Func<string, Task> create, Action<string> open, AppState state)
    {
        await create(path);
        Remember(path);
        // An open failure is only logged and shown as a six-second bubble, because the file is
        // already saved and remembered by this point.
        try { open(path); }
        catch (Exception ex) { Logger.Warn("[OfficeEditor] 新文件已保存但未打开："+ex.Message); state.ShowBubble("文件已保存，但未打开：" + ex.Message, BubbleType.Warning, 6000); }
    }
    internal static Action<string> CreatedFileOpener(Window? owner, AppState state, Action<string>? open = null)
        => open ?? (owner is FilePreviewWindow preview ? (Action<string>)preview.OpenCreatedFile : path => _ = OfficeEditorRegistry.OpenInChatAsync(path));
    internal static Action<string> SidePanelFileOpener(PanelOwner owner)
    {
        // The account scope and store instance are captured now. The returned opener throws if
        // either has changed, or the feature is off, by the time a file is created.
        string account = Scope;
        SidePanelStore? store = SidePanelRouter.Store;
        return path =>
        {
            if (account != Scope || store == null || !ReferenceEquals(store, SidePanelRouter.Store) || !SidePanelFeature.IsEnabled)
                throw new IOException("侧边栏或账号已变化，文件已保存，请重新打开");
            SidePanelRouter.OpenFile(path, owner);
        };
    }
    internal static void PickOpen(FrameworkElement anchor, Action<string> open)
    {
        Window? owner = Window.GetWindow(anchor);
        Microsoft.Win32.OpenFileDialog picker = new() { Filter = "本地文档|*.docx;*.doc;*.dotx;*.pdf;*.pptx;*.xlsx;*.xlsm;*.xls;*.csv;*.md;*.markdown;*.html;*.htm", Multiselect = true, CheckFileExists = true };
        // Opens each selected file in turn. An exception from open stops the remaining files.
        if (picker.ShowDialog(owner) == true) foreach (string path in picker.FileNames) open(path);
    }
}
