/*
 * Hosts file previews in a window that either shows one file or, for files that
 * OfficeLocalFile.Supports, acts as a tabbed workspace tied to the current tenant and user
 * identity. Workspace tabs each hold a FilePreviewControl; a custom button strip mirrors them and
 * offers switching, closing, drag reordering, moving and detaching into a new window. Each Office
 * editor can own a side chat panel, created lazily, remembered as expanded per editor, moved with
 * a detached tab and torn down when its tab or window closes. Closing a tab or the window first
 * awaits PrepareOfficeCloseAsync, and only a true result lets the close go ahead.
 */
namespace AIAssistantClient.Views;
using System;using System.Collections.Generic;using System.Collections.Specialized;using System.IO;using System.Linq;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Data;using System.Windows.Input;using System.Windows.Markup;using System.Windows.Media;using System.Windows.Media.Effects;using System.Windows.Shell;using System.Windows.Threading;using AIAssistantClient.Models;using AIAssistantClient.Services;
public partial class FilePreviewWindow : Window
{
    public FilePreviewWindow(AppState appState, string path, Action<string, int>? showToastRequested = null)
    {
        InitializeComponent();
        // Supported Office files take the workspace path and skip the single-file setup below.
        if (OfficeLocalFile.Supports(path)) { InitializeWorkspace(appState, path); return; }
        Title = Path.GetFileName(path);
        var ctrl = new FilePreviewControl(appState,null) { OnCloseRequested = Close, OfficeIdentityChanged = (_,title)=>Title=title, ShowToastRequested = showToastRequested };
        Host.Content = ctrl; bool approved=false,closing=false;
        // The handler cancels first and then awaits PrepareOfficeCloseAsync; on true it sets
        // approved and calls Close again, and that second pass returns early so the close goes
        // through. The closing flag drops repeated close attempts while a prompt is pending.
        Closing += async (_,e) => { if (approved||ctrl.OfficeCanRelease) return; e.Cancel=true; if(closing) return; closing=true; try{ if(await ctrl.PrepareOfficeCloseAsync()){approved=true;Close();} } finally{closing=false;} };
        Closed += (_,_)=>ctrl.ReleaseAfterClose(); ctrl.Load(path);
    }
    private FilePreviewWindow() { }
    /// <summary>
    /// If an editor for the full path is already registered, it is brought forward rather than
    /// opened twice. An editor outside a FilePreviewWindow with an OpenIndependentRequested handler
    /// is asked to move out; otherwise its host and owner window are activated, and the owner is
    /// restored from minimized first.
    /// </summary>
    internal static void OpenOffice(AppState state,string path) { var editor=OfficeEditorRegistry.FindCurrent(Path.GetFullPath(path));
        if(editor!=null) { if(System.Windows.Window.GetWindow(editor) is not FilePreviewWindow && editor.OpenIndependentRequested!=null) { editor.OpenIndependentRequested(); return; } editor.ActivateHost?.Invoke(); var owner=Window.GetWindow(editor); if(owner!=null){if(owner.WindowState==WindowState.Minimized)owner.WindowState=WindowState.Normal;owner.Activate();} return; }
        // Otherwise the file goes to the last open workspace window for the same identity that is
        // not closing, or a new window is created.
        var target=Application.Current.Windows.OfType<FilePreviewWindow>().LastOrDefault(w=>w._fileTabs!=null && !w._workspaceClosing && w._workspaceIdentity==CurrentWorkspaceIdentity); if(target==null){target=new FilePreviewWindow(state,path);target.Show();}else target.AddWorkspaceFile(path); if(target.WindowState==WindowState.Minimized)target.WindowState=WindowState.Normal;target.Activate(); }
    private void InitializeWorkspace(AppState state,string? path)
    {
        _workspaceState=state; _workspaceIdentity=CurrentWorkspaceIdentity; DocumentTabsHeader.Visibility=Visibility.Visible;
        DocumentTabsAddButton.Click += (_,_)=>OfficeFileMenu.Show(DocumentTabsAddButton,state,OpenInWorkspace);
        _fileTabs=new TabControl{HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
        // The template holds only the selected content, so the TabControl draws no header row of
        // its own; DocumentTabsStrip stands in for it.
        _fileTabs.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TabControl'><ContentPresenter x:Name='PART_SelectedContentHost' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Content='{TemplateBinding SelectedContent}' ContentTemplate='{TemplateBinding SelectedContentTemplate}' HorizontalAlignment='Stretch' VerticalAlignment='Stretch'/></ControlTemplate>");
        ((INotifyCollectionChanged)_fileTabs.Items).CollectionChanged+=(_,_)=>RefreshDocumentTabs();
        // SelectionChanged also bubbles up from selectors inside tab content, hence the Source
        // check. The chat restore is deferred and skipped if the user has selected another tab in
        // the meantime.
        _fileTabs.SelectionChanged += (_,e)=>{ if(!ReferenceEquals(e.Source,_fileTabs))return; var tab=_fileTabs.SelectedItem as TabItem; if(tab?.Tag is not string name)return; Title=name; RefreshDocumentTabs(); Dispatcher.BeginInvoke(()=>{ if(!ReferenceEquals(_fileTabs.SelectedItem,tab))return; RestoreDocumentChat((tab.Content as FilePreviewControl)?.OfficeEditor); }); };
        Host.Content=_fileTabs; if(path!=null)AddWorkspaceFile(path);
        // While tabs remain, the close is cancelled and each tab is closed in turn; one refusal
        // stops the loop and the window stays open. _workspaceClosing stops CloseWorkspaceTabAsync
        // from closing the window itself. The queued Close then finds no tabs and is allowed.
        Closing+=async(_,e)=>{ if(_fileTabs.Items.Count==0)return; e.Cancel=true; if(_workspaceClosing)return; _workspaceClosing=true; try { foreach(var tab in _fileTabs.Items.Cast<TabItem>().ToArray()) { if(!await CloseWorkspaceTabAsync(tab)) return; } Dispatcher.BeginInvoke(Close); } finally { _workspaceClosing=false; } };
        // Ctrl+Tab wraps around: with 3 tabs and index 2 selected, (2+1)%3 selects index 0.
        PreviewKeyDown+=(_,e)=>{ if(Keyboard.Modifiers!=ModifierKeys.Control)return; if(e.Key==Key.O){e.Handled=true;OfficeFileMenu.PickOpen(this,OpenInWorkspace);return;} if(e.Key==Key.W&&_fileTabs.SelectedItem is TabItem active){e.Handled=true;_=CloseWorkspaceTabAsync(active);return;} if(e.Key==Key.Tab&&_fileTabs.Items.Count>0){e.Handled=true;_fileTabs.SelectedIndex=(_fileTabs.SelectedIndex+1)%_fileTabs.Items.Count;} };
    }
    /// <summary>
    /// Throws IOException if the window is hidden or already closing, so the caller can tell the
    /// user to reopen the file.
    /// </summary>
    internal void OpenCreatedFile(string path) { if(!IsVisible||_workspaceClosing)throw new IOException("文件已保存，但文档窗口已关闭，请从最近文件重新打开"); OpenInWorkspace(path);if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;Activate(); }
    /// <summary>
    /// Files that belong to another identity, or are already open in some editor, go through
    /// OpenOffice so they are not opened twice.
    /// </summary>
    private void OpenInWorkspace(string path) { if(_workspaceIdentity!=CurrentWorkspaceIdentity){OpenOffice(_workspaceState!,path);return;} if(OfficeEditorRegistry.FindCurrent(Path.GetFullPath(path))!=null){OpenOffice(_workspaceState!,path);return;} AddWorkspaceFile(path); }
    private void AddWorkspaceFile(string path)
    {
        // The GUID Uid is both the drag payload and the control's OfficeTabId. The tab is selected
        // before Load, and the chat panel is restored right away for the new editor.
        if(_fileTabs==null||_workspaceClosing)return; var ctrl=new FilePreviewControl(_workspaceState!,_workspaceHostBaseUrl); var tab=new TabItem{Content=ctrl,Uid=Guid.NewGuid().ToString("N")}; ctrl.OfficeTabId=tab.Uid; WireWorkspaceTab(tab,ctrl,Path.GetFileName(path)); _fileTabs.Items.Add(tab); _fileTabs.SelectedItem=tab; ctrl.Load(path); RestoreDocumentChat(ctrl.OfficeEditor);
    }
    private void AddBorrowedWorkspaceFile(string path,OfficeFileEditorControl editor,Action returnToSource)
    {
        // Adopts a live editor instead of loading the file, and keeps its HostBaseUrl for later
        // tabs in this window.
        _workspaceHostBaseUrl=editor.HostBaseUrl; var ctrl=new FilePreviewControl(_workspaceState!,_workspaceHostBaseUrl); ctrl.AdoptOffice(editor,returnToSource); var tab=new TabItem{Content=ctrl,Uid=Guid.NewGuid().ToString("N")}; ctrl.OfficeTabId=tab.Uid; WireWorkspaceTab(tab,ctrl,Path.GetFileName(path)); _fileTabs!.Items.Add(tab); _fileTabs.SelectedItem=tab;
    }
    private void RefreshDocumentTabs()
    {
        // Runs on every item or selection change and rebuilds the whole strip; the add button is
        // appended again at the end.
        DocumentTabsStrip.Children.Clear(); if(_fileTabs==null)return; foreach(var t in _fileTabs.Items.Cast<TabItem>()) { var active=ReferenceEquals(_fileTabs.SelectedItem,t); var panel=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal}; var lbl=new TextBlock{Text=t.Tag as string,MaxWidth=170,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,6,0)}; var close=new Button{Content="×",ToolTip="关闭文档",Margin=new Thickness(2,0,0,0)}; close.SetResourceReference(FrameworkElement.StyleProperty,"DocumentChatHeaderButton"); System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close,true); close.Click += async (_,e)=>{e.Handled=true;await CloseWorkspaceTabAsync(t);}; panel.Children.Add(lbl);panel.Children.Add(close);
            // A press on the close button records no drag start, so clicking × never starts a
            // drag.
            var item=new Button{Content=panel,Margin=new Thickness(0,3,4,3),Padding=new Thickness(6,0,2,0),Width=double.NaN,Height=30,ToolTip=t.Tag as string}; item.SetResourceReference(FrameworkElement.StyleProperty,"DocumentChatHeaderButton"); if(active)item.SetResourceReference(Control.BackgroundProperty,"SurfaceBrush"); System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(item,true); item.Click += (_,_)=>_fileTabs.SelectedItem=t; Point? start=null; item.PreviewMouseLeftButtonDown += (_,e)=>{ if(!close.IsMouseOver)start=e.GetPosition(item); }; item.PreviewMouseLeftButtonUp += (_,_)=>start=null;
            // A drag starts only once the pointer passes the system drag distance on either axis;
            // start is cleared first so one press begins one drag.
            item.MouseMove += (_,e)=>{ if(start==null||e.LeftButton!=MouseButtonState.Pressed||_workspaceClosing)return; var pos=e.GetPosition(item); if(Math.Abs(pos.X-start.Value.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(pos.Y-start.Value.Y)<SystemParameters.MinimumVerticalDragDistance)return; start=null; DragDrop.DoDragDrop(item,new DataObject("SWork.OfficeTab",t.Uid),DragDropEffects.Move); };
            item.AllowDrop=true; item.DragOver+=(_,e)=>{ if(e.Data.GetDataPresent("SWork.OfficeTab")){e.Effects=DragDropEffects.Move;e.Handled=true;} }; item.Drop+=(_,e)=>{ OnWorkspaceTabDrop(e,t); };
            var menu=new ContextMenu(); void Item(string text,Action action){var m=new MenuItem{Header=text};m.Click+=(_,_)=>action();menu.Items.Add(m);} Item("左移",()=>MoveWorkspaceTab(t,-1));Item("右移",()=>MoveWorkspaceTab(t,1));Item("移到独立窗口",()=>DetachWorkspaceTab(t));item.ContextMenu=menu; DocumentTabsStrip.Children.Add(item); }
        DocumentTabsStrip.Children.Add(DocumentTabsAddButton);
    }
    /// <summary>
    /// Fills in a tab's title, header, drag source, drop target, control callbacks and context
    /// menu. It is also called when a tab moves to another window, so every lambda captures that
    /// window.
    /// </summary>
    private void WireWorkspaceTab(TabItem tab,FilePreviewControl ctrl,string title)
    {
        // Tabs that are being closed cannot be dragged.
        tab.Tag=title;var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};var label=new TextBlock{Text=title,MaxWidth=180,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center};var close=new Button{Content="×",Padding=new Thickness(4,0,4,0),Margin=new Thickness(6,0,0,0),ToolTip="关闭文件"};close.Click+=async(_,e)=>{e.Handled=true;await CloseWorkspaceTabAsync(tab);};row.Children.Add(label);row.Children.Add(close);tab.Header=row;Point? dragStart=null;row.MouseLeftButtonDown+=(_,e)=>dragStart=e.GetPosition(row);row.MouseLeftButtonUp+=(_,_)=>dragStart=null;row.MouseMove+=(_,e)=>{if(dragStart==null||e.LeftButton!=MouseButtonState.Pressed||_workspaceClosing||_closingWorkspaceTabs.Contains(tab))return;var pos=e.GetPosition(row);if(Math.Abs(pos.X-dragStart.Value.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(pos.Y-dragStart.Value.Y)<SystemParameters.MinimumVerticalDragDistance)return;dragStart=null;DragDrop.DoDragDrop(row,new DataObject("SWork.OfficeTab",tab.Uid),DragDropEffects.Move);};
        tab.AllowDrop=true;tab.DragOver+=(_,e)=>{if(e.Data.GetDataPresent("SWork.OfficeTab")){e.Effects=DragDropEffects.Move;e.Handled=true;}};tab.Drop+=(_,e)=>OnWorkspaceTabDrop(e,tab);
        // The control's callbacks select and activate this tab, keep the tab title, strip and
        // window title in step with renames, route close requests through CloseWorkspaceTabAsync,
        // and show toasts as warning bubbles.
        ctrl.OfficeActivateRequested=()=>{_fileTabs!.SelectedItem=tab;Activate();};ctrl.UpdateOfficeActivation();ctrl.OfficeIdentityChanged=(_,name)=>{label.Text=name;tab.Tag=name;RefreshDocumentTabs();if(ReferenceEquals(_fileTabs!.SelectedItem,tab))Title=name;};ctrl.OnCloseRequested=()=>_=CloseWorkspaceTabAsync(tab);ctrl.ShowToastRequested=(message,_)=>_workspaceState!.ShowBubble(message,BubbleType.Warning,4000);
        var menu=new ContextMenu{PlacementTarget=tab};void Item(string name,Action action){var m=new MenuItem{Header=name};m.Click+=(_,_)=>action();menu.Items.Add(m);}Item("左移",()=>MoveWorkspaceTab(tab,-1));Item("右移",()=>MoveWorkspaceTab(tab,1));Item("移到独立窗口",()=>DetachWorkspaceTab(tab));tab.ContextMenu=menu;
    }
    private void MoveWorkspaceTab(TabItem tab,int delta)
    {
        if(_workspaceClosing||_closingWorkspaceTabs.Contains(tab))return;
        // Moves by one place, for example from index 0 with delta -1 gives -1, and that
        // out-of-range move is ignored.
        int from=_fileTabs!.Items.IndexOf(tab),to=from+delta;
        if(from<0||to<0||to>=_fileTabs.Items.Count)return;
        _fileTabs.Items.Remove(tab);_fileTabs.Items.Insert(to,tab);_fileTabs.SelectedItem=tab;
    }
    private void DetachWorkspaceTab(TabItem tab)
    {
        // Needs at least two tabs so the source window is never left empty, and skips tabs that
        // are being closed.
        if(_workspaceClosing||_closingWorkspaceTabs.Contains(tab)||_fileTabs!.Items.Count<2||tab.Content is not FilePreviewControl ctrl)return;
        // Whether the chat is showing is read before the tab is removed, so the new window can
        // reopen it the same way.
        bool wasVisible=ctrl.OfficeEditor is{}visibleEditor&&_expandedDocumentChats.Contains(visibleEditor);
        // The new window is built by the parameterless constructor plus InitializeWorkspace with
        // no file, and then takes the existing tab and control as they are.
        _fileTabs.Items.Remove(tab);var targetWindow=new FilePreviewWindow();targetWindow.InitializeComponent();targetWindow.InitializeWorkspace(_workspaceState!,null);targetWindow._workspaceHostBaseUrl=_workspaceHostBaseUrl;targetWindow.WireWorkspaceTab(tab,ctrl,(string)tab.Tag);targetWindow._fileTabs!.Items.Add(tab);targetWindow._fileTabs.SelectedItem=tab;targetWindow.Show();targetWindow.Activate();
        TransferDocumentChat(ctrl.OfficeEditor,targetWindow,wasVisible);
    }
    /// <summary>
    /// The source is looked up by Uid among this window's tabs only, so drops from another window
    /// do nothing. With tabs A,B,C, dropping A on C gives B,C,A, and dropping C on A gives C,A,B.
    /// </summary>
    private void OnWorkspaceTabDrop(DragEventArgs e,TabItem target) { if(_workspaceClosing||!e.Data.GetDataPresent("SWork.OfficeTab"))return; e.Handled=true; var source=_fileTabs!.Items.Cast<TabItem>().FirstOrDefault(t=>t.Uid==e.Data.GetData("SWork.OfficeTab") as string); if(source==null||_closingWorkspaceTabs.Contains(source)||_closingWorkspaceTabs.Contains(target))return; int from=_fileTabs.Items.IndexOf(source),to=_fileTabs.Items.IndexOf(target); if(from==to)return; _fileTabs.Items.Remove(source); _fileTabs.Items.Insert(to,source); _fileTabs.SelectedItem=source; }
    /// <summary>
    /// One chat control per editor, kept while hidden so its conversation survives tab switches.
    /// </summary>
    private readonly Dictionary<OfficeFileEditorControl,OfficeDocumentChatControl> _documentChats=new();
    /// <summary>
    /// Editors whose chat should reappear when their tab is selected again.
    /// </summary>
    private readonly HashSet<OfficeFileEditorControl> _expandedDocumentChats=new();
    /// <summary>
    /// Last chat width the user left, reused the next time the panel opens.
    /// </summary>
    private double _documentChatWidth=380;
    /// <summary>
    /// Maps an attachment URL to its downloaded local path, compared by ordinal string match.
    /// </summary>
    private readonly Dictionary<string,string> _chatFilePaths=new(StringComparer.Ordinal);
    /// <summary>
    /// Tabs with a close in progress; drag, move, detach and repeat closes skip them.
    /// </summary>
    private readonly HashSet<TabItem> _closingWorkspaceTabs=new();
    private OfficeFileEditorControl? _documentChatEditor;
    private bool _documentChatCleanupAttached;
    private AssetLibraryService? _chatFileAssets;
    private TabControl? _fileTabs;
    internal Action<DesignWebControl>? PrepareDocumentChat{get;set;}
    /// <summary>
    /// True only when this editor owns the panel, sits in this window and the panel is visible.
    /// </summary>
    internal bool IsDocumentChatVisible(OfficeFileEditorControl editor)=>ReferenceEquals(_documentChatEditor,editor)&&System.Windows.Window.GetWindow(editor)==this&&DocumentChatPanel.Visibility==Visibility.Visible;
    internal void ShowDocumentChat(OfficeFileEditorControl editor,bool toggle=true)
    {
        // Closed editors, editors from another identity and editors hosted in another window are
        // ignored.
        if(editor.IsClosed||!editor.IsCurrentIdentity||System.Windows.Window.GetWindow(editor)!=this)return;
        if(toggle&&ReferenceEquals(_documentChatEditor,editor)&&DocumentChatPanel.Visibility==Visibility.Visible)
        {
            HideDocumentChat();
            return;
        }
        try
        {
            if(!_documentChats.TryGetValue(editor,out var chat))
            {
                chat=new OfficeDocumentChatControl(editor,PrepareDocumentChat);
                _documentChats.Add(editor,chat);
            }
            _expandedDocumentChats.Add(editor);
            EnsureDocumentChatCleanup();
            var oldEditor=_documentChatEditor;
            _documentChatEditor=editor;
            // The minimum of 320 matches the threshold HideDocumentChat uses before it saves a
            // width.
            DocumentChatColumn.MinWidth=320;
            DocumentChatColumn.Width=new GridLength(_documentChatWidth);
            DocumentChatDividerColumn.Width=new GridLength(5);
            DocumentChatPanel.Visibility=DocumentChatSplitter.Visibility=Visibility.Visible;
            // Widens windows under 1000 to 1280, or to the work area width if that is smaller.
            MinWidth=Math.Max(MinWidth,800); if(Width<1000)Width=Math.Min(1280,SystemParameters.WorkArea.Width);
            // Layout is updated before the chat is placed, so it first renders in its final column
            // size.
            DocumentLayout.UpdateLayout();
            DocumentChatHost.Content=chat;
            // Both the previous and the new editor get PublishFullscreen, since the space left for
            // each has changed.
            if(!ReferenceEquals(oldEditor,editor))oldEditor?.PublishFullscreen();
            editor.PublishFullscreen();
        }
        catch(Exception ex)
        {
            OfficeEditorRegistry.AppState?.ShowBubble(ex.Message,BubbleType.Warning,5000);
        }
    }
    internal async Task OpenDocumentChatFileAsync(OfficeDocumentChatControl chat,AssetFilePreviewRequest request,Action current)
    {
        void EnsureCurrent()
        {
            current();
            // Run after every await: any close, hide, sign-out, identity change or chat switch
            // aborts the open with an IOException.
            if(_workspaceClosing||!IsVisible||_fileTabs==null||_workspaceState?.IsAuthenticated!=true||_workspaceIdentity!=CurrentWorkspaceIdentity||!ReferenceEquals(DocumentChatHost.Content,chat))throw new IOException("文档窗口或对话已变化，请重新打开附件");
        }
        EnsureCurrent();
        // Cached paths are reused only while the file still exists; otherwise it is downloaded
        // again.
        if(!_chatFilePaths.TryGetValue(request.Url,out var path)||!File.Exists(path))
        {
            var cfg=OfficeEditorRegistry.Config??throw new IOException("客户端尚未就绪");
            _chatFileAssets??=new AssetLibraryService(new ServerlessAPIClient(cfg,new CredentialManager()),cfg);
            var download=await _chatFileAssets.DownloadForPreviewAsync(request.ToAssetItem(),request.Url);
            EnsureCurrent();
            if(download.Outcome!=PreviewDownloadOutcome.Ok||download.Path==null)throw new IOException(download.Message??"附件无法打开，请下载后查看");
            path=download.Path;_chatFilePaths[request.Url]=path;_workspaceState!.RegisterAttachmentPath(path);
        }
        EnsureCurrent();
        // Looks for an open tab with the same path, ignoring case.
        var existing=_fileTabs!.Items.Cast<TabItem>().FirstOrDefault(t=>t.Content is FilePreviewControl f&&f.CurrentFilePath.Equals(path,StringComparison.OrdinalIgnoreCase));
        // The file is registered in another window, so it is not opened here a second time.
        if(existing==null&&OfficeEditorRegistry.FindCurrent(path)!=null)throw new IOException("此文件页签已移到其他窗口，请在该窗口查看");
        if(existing!=null)_fileTabs.SelectedItem=existing;
        else AddWorkspaceFile(path);
        Activate();
    }
    private void RestoreDocumentChat(OfficeFileEditorControl? editor)
    {
        // Switching tabs neither shows nor hides by toggle, and leaves the expanded set unchanged.
        if(editor!=null&&_expandedDocumentChats.Contains(editor))ShowDocumentChat(editor,false);
        else HideDocumentChat(false);
    }
    /// <summary>
    /// When remember is false, the editor stays in the expanded set, so the panel comes back when
    /// its tab is shown again.
    /// </summary>
    private void HideDocumentChat(bool remember=true)
    {
        if(remember&&_documentChatEditor!=null)_expandedDocumentChats.Remove(_documentChatEditor);
        // A collapsed column (width 0) never overwrites the saved width.
        if(DocumentChatColumn.ActualWidth>=320)_documentChatWidth=DocumentChatColumn.ActualWidth;
        DocumentChatPanel.Visibility=DocumentChatSplitter.Visibility=Visibility.Collapsed;
        DocumentChatColumn.MinWidth=0;
        DocumentChatColumn.Width=new GridLength(0);
        DocumentChatDividerColumn.Width=new GridLength(0);
        MinWidth=480;
        _documentChatEditor?.PublishFullscreen();
        // The selected editor is also notified if it does not own the panel.
        if(_fileTabs?.SelectedItem is TabItem{Content:FilePreviewControl{OfficeEditor:var selected}} && selected!=null&&!ReferenceEquals(selected,_documentChatEditor))selected.PublishFullscreen();
    }
    private void EnsureDocumentChatCleanup()
    {
        // Attaches the Closed teardown once, however many chats are created.
        if(_documentChatCleanupAttached)return;
        _documentChatCleanupAttached=true;
        Closed+=(_,_)=> { foreach(var chat in _documentChats.Values)chat.Teardown(); _documentChats.Clear(); _expandedDocumentChats.Clear(); };
    }
    private void TransferDocumentChat(OfficeFileEditorControl? editor,FilePreviewWindow next,bool visible)
    {
        // The chat control is handed over without Teardown, so its conversation goes on in the new
        // window.
        if(editor==null||!_documentChats.Remove(editor,out var chat))return;
        if(ReferenceEquals(DocumentChatHost.Content,chat)){
            DocumentChatHost.Content=null;
            HideDocumentChat(false);
            _documentChatEditor=null;
        }
        _expandedDocumentChats.Remove(editor);
        next._documentChats.Add(editor,chat);next.EnsureDocumentChatCleanup();
        if(visible){next._expandedDocumentChats.Add(editor);next.ShowDocumentChat(editor,false);}
    }
    private void DocumentChatClose_Click(object sender,RoutedEventArgs e)=>HideDocumentChat();
    private async void DocumentChatNew_Click(object sender,RoutedEventArgs e)
    {
        if(_documentChatEditor!=null&&_documentChats.TryGetValue(_documentChatEditor,out var chat))
        {
            try{await chat.NewChatAsync();}
            catch(Exception ex){OfficeEditorRegistry.AppState?.ShowBubble(ex.Message,BubbleType.Warning,5000);}
        }
    }
    /// <summary>
    /// Unlike a transfer, this destroys the chat control with Teardown.
    /// </summary>
    private void ReleaseDocumentChat(OfficeFileEditorControl? editor)
    {
        if(editor==null)return;
        _expandedDocumentChats.Remove(editor);
        if(_documentChats.Remove(editor,out var chat))
        {
            if(ReferenceEquals(DocumentChatHost.Content,chat))
            {
                DocumentChatHost.Content=null;
                HideDocumentChat();
            }
            chat.Teardown();
        }
    }
    private AppState? _workspaceState;
    private string? _workspaceHostBaseUrl;
    private string? _workspaceIdentity;
    private bool _workspaceClosing;
    /// <summary>
    /// Tenant code and user id joined by a newline, falling back to "local" and the OS user name
    /// when the config gives none.
    /// </summary>
    private static string CurrentWorkspaceIdentity => (OfficeEditorRegistry.Config?.TenantCode??"local")+"\n"+(OfficeEditorRegistry.Config?.UserUnionId??Environment.UserName);
    /// <summary>
    /// Opens a workspace window around an editor taken from another host, with a callback that
    /// returns it there.
    /// </summary>
    internal FilePreviewWindow(AppState appState,string path,OfficeFileEditorControl editor,Action returnToTab)
    {
        InitializeComponent();
        InitializeWorkspace(appState,null);
        AddBorrowedWorkspaceFile(path,editor,returnToTab);
    }
    /// <summary>
    /// Uses the registry's AppState if there is one, otherwise a new AppState.
    /// </summary>
    internal FilePreviewWindow(string path,OfficeFileEditorControl editor,Action returnToTab) : this(OfficeEditorRegistry.AppState??new AppState(),path,editor,returnToTab) { }
    private async Task<bool> CloseWorkspaceTabAsync(TabItem tab)
    {
        // A tab that is already gone counts as closed.
        if(tab.Content is not FilePreviewControl ctrl||!_fileTabs!.Items.Contains(tab))return true;
        // A second request while this tab is closing reports false.
        if(!_closingWorkspaceTabs.Add(tab))return false;
        try
        {
            // If preparation declines, the tab stays open.
            if(!await ctrl.PrepareOfficeCloseAsync())return false;
            ReleaseDocumentChat(ctrl.OfficeEditor);
            _fileTabs.Items.Remove(tab);ctrl.ReleaseAfterClose();
            // Closing the last tab closes the window, except during a whole-window close, which
            // calls Close itself.
            if(_fileTabs.Items.Count==0&&!_workspaceClosing)Close();
            return true;
        }
        finally{_closingWorkspaceTabs.Remove(tab);}
    }
}
