/*
 * Hosts a document editor page inside a WebView2 control and exchanges JSON messages with it.
 * Every message is tagged with a protocol string, the page's instance id and a document key.
 * Construction registers the control and defers WebView setup to Loaded. When the page posts
 * "ready", OnMessage reads the file from disk, sends "open" and starts a three-second disk watch.
 * Requests go through SendAsync, which matches each reply to its reqId in _requests. Saves run
 * export, then WriteSnapshotAsync, then confirm_save, and a new path is adopted only when the page
 * echoes the pending document key. Shared flags such as _saving, _dirty, _loaded, _navigating and
 * _closed gate every async step, and RequireInstance after each await abandons work when the page
 * instance or account has changed.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using AIAssistantClient.Helpers;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// One control owns one editor page for one file path. It is disposable so that Dispose can release
/// the web view, both timers, the registry entry and any fullscreen window.
/// </summary>
internal sealed class OfficeFileEditorControl : UserControl, IDisposable
{
    /// <summary>
    /// Every outgoing message carries this tag, and OnMessage ignores any incoming message whose
    /// "proto" differs.
    /// </summary>
    private const string Protocol = "ywps/local/1";
    /// <summary>
    /// Because this store is static, a snapshot put by one editor can be read by another editor
    /// under the same tenant, user and token. The constructor arguments are passed as they stand.
    /// </summary>
    private static readonly OfficeClipboardStore ClipboardSnapshots = new(12582912, 25165824, 4);
    /// <summary>
    /// This is the only web view. ToggleFullscreen moves the whole control into another window
    /// rather than re-parenting this view.
    /// </summary>
    private readonly WebView2CompositionControl _web = new();
    /// <summary>
    /// Stays null when the constructor stops early because the path is already open elsewhere,
    /// which is why later uses go through ?.
    /// </summary>
    private readonly OfficeWebViewHost _nativeHost;
    private readonly ConfigManager _config;
    private readonly string _hostBaseUrl;
    private readonly string _tenant;
    private readonly string _user;
    private readonly TextBlock _status = new() { Text = "正在打开文件编辑器…", Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
    private readonly Border _statusLayer = new();
    private readonly Grid _root = new();
    /// <summary>
    /// Holds pending requests keyed by the reqId that SendAsync generates. A ".result" message in
    /// OnMessage completes an entry. CancelPageRequests and Dispose fail every entry.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<JsonObject>> _requests = new();
    /// <summary>
    /// Drives CheckExternalAsync every 3 seconds. It is started only after a successful open and
    /// stopped on navigation, reload, close and dispose.
    /// </summary>
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Debounce timer for markdown autosave. OnMessage restarts it on each new revision, so a save
    /// fires 1.5 seconds after the last change.
    /// </summary>
    private readonly DispatcherTimer _autoSave = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Instance ids of pages that have been replaced. A late "ready" from one of them is ignored,
    /// so an old page cannot take the control back.
    /// </summary>
    private readonly HashSet<string> _retiredInstances = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds saveIds, plus copyIds with a "copy:" prefix, that have already been handled, so a
    /// repeated save_requested or copy_requested is dropped. Entries are never removed.
    /// </summary>
    private readonly HashSet<string> _writes = new(StringComparer.Ordinal);
    internal OfficeSelectionReferences References { get; } = new();
    /// <summary>
    /// The key is computed from tenant, user and path. It is replaced by _pendingKey once the page
    /// confirms a save to another path.
    /// </summary>
    private string _key;
    /// <summary>
    /// The last markdown revision seen, so the debounce restarts only when the revision actually
    /// changes.
    /// </summary>
    private int? _autoSaveRevision;
    /// <summary>
    /// The page instance accepted from the last "ready" message, or null before any page is ready.
    /// </summary>
    private string _instance;
    /// <summary>
    /// Stays null until the page echoes _key in a message. Requests sent before then carry a null
    /// documentKey.
    /// </summary>
    private string _documentKey;
    /// <summary>
    /// Identity of the disk content the editor was opened from or last saved to. CheckExternalAsync
    /// compares fresh reads against it.
    /// </summary>
    private string _baseline;
    private bool _initialized;
    private bool _disposed;
    private bool _closed;
    private bool _saving;
    private bool _checking;
    private bool _hasConflict;
    /// <summary>
    /// _dirty and _loaded mirror flags in page payloads. _opened marks a finished open and
    /// suppresses the init timeout message. _navigating blocks SendAsync from the start of a page
    /// navigation until the next ready.
    /// </summary>
    private bool _dirty, _loaded, _opened, _navigating;
    /// <summary>
    /// Lets a second SaveAsync wait for a write that is already in flight instead of starting
    /// another.
    /// </summary>
    private TaskCompletionSource<bool> _saveFinished;
    /// <summary>
    /// _lastDiskSeen is the last disk baseline observed, used so a conflict is announced only once.
    /// _diskStamp is the cheap "ticks:length" stamp. _lastTitle prevents repeated TitleChanged
    /// calls.
    /// </summary>
    private string _lastDiskSeen, _diskStamp, _lastTitle;
    /// <summary>
    /// Set after a successful disk write. OnMessage applies them only when a message arrives
    /// carrying _pendingKey.
    /// </summary>
    private string _pendingKey, _pendingPath, _pendingBaseline;
    /// <summary>
    /// Cancels an in-progress cloud conversion of a .doc or .xls file. Close, navigation and
    /// Dispose cancel through it.
    /// </summary>
    private CancellationTokenSource _conversion;
    /// <summary>
    /// True only when the ready page lists "set_references" among its commands.
    /// </summary>
    private bool _referenceUi;
    /// <summary>
    /// _referenceSyncing and _referenceSyncPending together merge bursts of reference changes into
    /// a few sync rounds.
    /// </summary>
    private bool _referenceSyncing;
    private bool _referenceSyncPending;
    /// <summary>
    /// True when the disk file could not be written at open time. In that state every save goes
    /// through a save-as dialog.
    /// </summary>
    private bool _originalReadOnly;
    private FilePreviewWindow _fullscreenWindow;
    internal string FilePath { get; private set; }
    internal string OwnedPath { get; private set; }
    internal string InstanceId => _instance;
    internal string DocumentKey => _documentKey;
    internal bool IsReadOnly { get; private set; }
    /// <summary>
    /// Compares the tenant and user captured at construction with the live config, using the same
    /// fallbacks. After an account switch it is false, which blocks sends, navigation and clipboard
    /// replies.
    /// </summary>
    internal bool IsCurrentIdentity => _tenant == (_config.TenantCode ?? "local") && _user == (_config.UserUnionId ?? Environment.UserName);
    internal string HostBaseUrl => _hostBaseUrl;
    internal bool IsClosed => _closed || _disposed;
    /// <summary>
    /// True before loading completes as well, so callers treat an editor that has not loaded yet as
    /// holding state.
    /// </summary>
    internal bool HasUnsavedState => !_loaded || _dirty || _saving;
    /// <summary>创建它的普通会话；与内部 WebView 消息（instance/document key）严格区分。</summary>
    internal string ConversationId {get;set;}
    internal string DocumentConversationId {get;set;}
    internal bool DocumentChatHostActive {get;set;}
    /// <summary>
    /// The document conversation counts as owned only while the document chat host is active.
    /// </summary>
    internal bool OwnsConversation(string sid) => ConversationId == sid || (DocumentChatHostActive && DocumentConversationId == sid);
    internal bool HasDedicatedConversation {get;set;}
    internal bool OwnsConversationTitle {get;set;}
    internal string HostTabId {get;set;}
    internal Action ActivateHost {get;set;}
    internal Action OpenIndependentRequested {get;set;}
    internal Action<string> TitleChanged {get;set;}
    internal Action<string> ModeChanged {get;set;}
    internal OfficeFileEditorControl(string path, string hostBaseUrl = null)
    {
        // Each reference change starts a sync without waiting for it. SyncReferencesAsync itself
        // returns early until the page supports references and a document key is known.
        References.Changed += () => _ = SyncReferencesAsync();
        FilePath = Path.GetFullPath(path); OwnedPath = FilePath;
        _config = OfficeEditorRegistry.Config ?? new ConfigManager();
        // The trailing slash is trimmed so that later concatenation such as
        // "/office-native-host.html" yields exactly one slash.
        _hostBaseUrl = (hostBaseUrl ?? _config.DocWebBaseUrl).TrimEnd('/');
        _tenant = _config.TenantCode ?? "local"; _user = _config.UserUnionId ?? Environment.UserName;
        _key = OfficeLocalFile.Key(_tenant, _user, FilePath);
        _statusLayer.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // Row 0 is auto-sized and row 1 takes the rest for the web view. The status layer spans
        // both rows while loading, and ShowError narrows it to row 0 once loaded so it becomes a
        // banner above the editor.
        _statusLayer.Child = _status; _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); _root.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(_web, 1);
        Grid.SetRowSpan(_statusLayer, 2);
        _root.Children.Add(_web);
        _root.Children.Add(_statusLayer);
        Content = _root;
        // 主机启动恢复也可能让同一路径短暂挂载两个宿主；只有一个键盘事件 owner。
        if (OfficeEditorRegistry.FindCurrent(FilePath) is { } existing)
        {
            // Marking the control initialized and closed stops Loaded from starting the editor and
            // makes IsClosed true. This duplicate never gets a WebView, timers or a registry
            // entry.
            _initialized = true;
            _closed = true;
            _status.Text = "此文件已在另一个标签或窗口打开，请切回原编辑器。";
            var button = new Button { Content = "返回已打开的文件", Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Bottom };
            button.Click += (_, _) =>
            {
                // Activates the existing editor's conversation first, then its host tab, its
                // window and the editor itself.
                if (existing.ConversationId != null) OfficeEditorRegistry.ActivateConversation?.Invoke(existing.ConversationId);
                existing.ActivateHost?.Invoke(); Window.GetWindow(existing)?.Activate(); existing.Focus();
            };
            _root.Children.Add(button);
            return;
        }
        // Reached only by the first editor for this path, so the registry check above sees the
        // earlier instance.
        _nativeHost = new OfficeWebViewHost(_web);
        // WPF raises Loaded again whenever the control re-enters a visual tree, for example after
        // fullscreen. _initialized makes sure InitializeAsync runs only once.
        Loaded += async (_,_) => { if (!_initialized) { _initialized = true; await InitializeAsync(); } };
        _watch.Tick += async (_,_) => await CheckExternalAsync();
        _autoSave.Tick += async (_,_) => {
            _autoSave.Stop();
            // Autosave runs only when the editor is loaded and dirty and there is no save in
            // progress, no conflict and no read-only state. If the page reports busy or saving,
            // the timer restarts and tries again later.
            if (IsClosed || !_loaded || !_dirty || _saving || _hasConflict || _originalReadOnly || IsReadOnly) return;
            try {
                var state = await SendAsync("get_state", new()); if ((state["busy"]?.GetValue<bool>() ?? false) || (state["saving"]?.GetValue<bool>() ?? false)) { _autoSave.Start(); return; }
                // The automatic flag makes WriteSnapshotAsync refuse to open a save-as dialog.
                // Failures keep the edits and only show a message.
                await SaveAsync(false, true);
            } catch (Exception ex) { ShowError("自动保存未完成，修改仍保留：" + ex.Message); }
        };
        OfficeEditorRegistry.Register(this);
        // Keyboard focus marks this conversation and path as active in the registry.
        GotKeyboardFocus += (_,_) => OfficeEditorRegistry.SetActive(ConversationId, FilePath);
        // Unsubscribed in Dispose, so the static theme manager does not keep a disposed editor
        // alive.
        ThemeManager.Shared.DarkModeChanged += OnThemeChanged;
    }
    private void OnThemeChanged(bool dark) => _ = SetThemeAsync();
    /// <summary>
    /// Accepts only a URL with the same scheme, host and port as the base URL and the exact host
    /// page path. The query string is ignored. A null or relative source fails TryCreate and counts
    /// as foreign.
    /// </summary>
    private bool IsHost(string source) => Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Authority) == new Uri(_hostBaseUrl).GetLeftPart(UriPartial.Authority) && uri.AbsolutePath == "/office-native-host.html";
    /// <summary>
    /// Creates the shared WebView2 environment, wires navigation, dialog and message handlers, and
    /// navigates to the host page for the file's format. It then waits a fixed time and shows a
    /// hint if the page never opened the file.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // 无论本地还是云文档，内置 WPF 编辑宿主的进程内运行时与预览共用同一
            // 缓存；资源路径只是远端宿主页，不改变本机工作簿读写。
            var environment = await WebView2SharedEnvironment.GetAsync(true);
            await _web.EnsureCoreWebView2Async(environment);
            // Dispose may have run while the environment was being created. Continuing would
            // attach handlers to a web view that is being torn down.
            if (_disposed) return;
            var core = _web.CoreWebView2;
            core.WebMessageReceived += OnMessage;
            // After each successful navigation of the host page, a script is injected that styles
            // the same-origin /docx or /pdf editor frame into a compact toolbar. A
            // MutationObserver copies the read-only mode label into the bar and makes the notes
            // strip keyboard-operable. A window flag stops the script from installing twice.
            // Failures are only logged.
            core.NavigationCompleted += async (_, e) => { if (e.IsSuccess && IsHost(core.Source)) try { await core.ExecuteScriptAsync("(() => {\r\n  const frame = document.getElementById('editor');\r\n  if (!frame || window.__synerenCompactInstalled) return;\r\n  window.__synerenCompactInstalled = true;\r\n  function apply() {\r\n    try {\r\n      const url = new URL(frame.src, location.href);\r\n      if (url.origin !== location.origin || !/^\\/(docx|pdf)(\\/|$)/.test(url.pathname)) return;\r\n      const doc = frame.contentDocument;\r\n      if (!doc || doc.getElementById('syneren-compact-presentation')) return;\r\n      const style = doc.createElement('style'); style.id = 'syneren-compact-presentation';\r\n      style.textContent = `\r\n      .dxv > .local-controls,.pdv > .local-controls { display:none !important; }\r\n      .dxv .dxv-title,.pdv .pdv-title { display:none !important; }\r\n      .dxv .dxv-bar,.pdv .pdv-bar { display:flex !important; flex-wrap:nowrap !important; gap:6px !important; padding:0 8px !important; min-height:32px !important; height:32px !important; position:relative; }\r\n      .dxv .dxv-bar-l,.pdv .pdv-bar-l { display:flex !important; gap:4px !important; flex:none; font-size:11px; }\r\n      .dxv .dxv-bar-l .dxv-meta,.pdv .pdv-bar-l .pdv-meta { display:none; }\r\n      .dxv .dxv-tag,.pdv .pdv-tag { font-size:10px; padding:0 5px; }\r\n      .dxv .dxv-tabs,.pdv .pdv-tabs { display:flex !important; order:0 !important; flex:1 1 0; min-width:0; height:32px !important; overflow-x:auto; overflow-y:hidden; scrollbar-width:none; }\r\n      .dxv .dxv-tab,.pdv .pdv-tab { padding:0 7px !important; font-size:12px; white-space:nowrap; }\r\n      .dxv .dxv-bar-r,.pdv .pdv-bar-r { display:flex !important; flex:none; gap:4px !important; margin:0 !important; }\r\n      .dxv .dxv-bar-r .dxv-btn,.pdv .pdv-bar-r .pdv-btn { height:24px; padding:0 6px; font-size:11px; white-space:nowrap; }\r\n      .dxv .dxv-more,.pdv .pdv-more { display:none !important; }\r\n      .dxv .dxv-more-btn,.pdv .pdv-more-btn { display:inline-flex !important; align-items:center; }\r\n      .dxv .dxv-more.is-open,.pdv .pdv-more.is-open { display:flex !important; position:absolute; top:31px; right:8px; z-index:31; flex-direction:column; padding:8px; gap:6px; background:var(--c-bg-float); border:1px solid var(--c-border-1); border-radius:6px; box-shadow:0 4px 14px #0002; }\r\n      .dxv .dxv-more-mask,.pdv .pdv-more-mask { display:block !important; position:fixed; inset:0; z-index:30; }\r\n      .dxv .dxv-notes { padding:3px 10px !important; box-sizing:border-box; cursor:pointer; font-size:11px; line-height:18px; }\r\n      .dxv .dxv-notes:not(.is-open):not(:has(.is-bad)) { height:24px !important; max-height:24px !important; overflow:hidden; padding-right:80px !important; position:relative; }\r\n      .dxv .dxv-notes:not(.is-open):not(:has(.is-bad))::after { content:'详情 ▾'; position:absolute; right:10px; top:3px; color:var(--c-text-2); }\r\n      .dxv .dxv-notes:not(.is-open) > * { display:none !important; }\r\n      .dxv .dxv-notes:not(.is-open) > .dxv-note:first-of-type { display:block !important; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }\r\n      .dxv .dxv-notes:not(.is-open) > .dxv-fonts:first-child { display:flex !important; flex-wrap:nowrap; height:18px; overflow:hidden; }\r\n      .dxv .dxv-notes:not(.is-open):has(.dxv-note) > .dxv-fonts { display:none !important; }\r\n      .dxv .dxv-notes:not(.is-open):has(.dxv-note) > .dxv-note { display:block !important; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }\r\n      .dxv .dxv-notes.is-open,.dxv .dxv-notes:has(.is-bad) { max-height:128px; overflow:auto; }\r\n      .dxv .dxv-notes:has(.is-bad) > * { display:block !important; }\r\n      @media(max-width:540px) { .dxv .dxv-bar-l > :not(#syneren-compact-mode),.pdv .pdv-bar-l > :not(#syneren-compact-mode) { display:none !important; } }\r\n      `;\r\n      doc.head.appendChild(style);\r\n      const sync = () => {\r\n        const mode = doc.querySelector('.local-controls > span');\r\n        const left = doc.querySelector('.dxv-bar-l,.pdv-bar-l');\r\n        if (mode && left) {\r\n          let badge = doc.getElementById('syneren-compact-mode');\r\n          if (!badge) { badge=doc.createElement('span'); badge.id='syneren-compact-mode'; left.appendChild(badge); }\r\n          if (badge.textContent !== mode.textContent) badge.textContent=mode.textContent;\r\n          badge.hidden = !/只读|read only/i.test(mode.textContent);\r\n        }\r\n        const notes = doc.querySelector('.dxv-notes');\r\n        if (!notes) return;\r\n        notes.tabIndex = 0; notes.setAttribute('role','button');\r\n        notes.setAttribute('aria-label','文档字体和保护提示，点击展开或收起');\r\n        notes.setAttribute('aria-expanded',String(notes.classList.contains('is-open')));\r\n      };\r\n      new MutationObserver(sync).observe(doc.documentElement,{childList:true,characterData:true,subtree:true,attributes:true,attributeFilter:['class']});\r\n      doc.addEventListener('keydown', e => { if (e.target.matches?.('.dxv-notes') && ['Enter',' '].includes(e.key)) { e.preventDefault(); e.target.click(); } });\r\n      sync();\r\n    } catch (_) { /* 同源页面尚未就绪时，等待 iframe load。 */ }\r\n  }\r\n  frame.addEventListener('load', apply); apply();\r\n})();"); } catch (Exception ex) { Logger.Warn("[OfficeEditor] 紧凑界面未应用：" + ex.Message); } };
            // 宿主外部导航必须拦截；内层编辑页刷新用于重建一次性命令通道。
            core.NavigationStarting += (_, e) => { if (!IsHost(e.Uri)) {e.Cancel = true; return;} PrepareNavigation(e); };
            // Inner frame navigations to "/{format}/local" on the host's authority pass through
            // the same checks as the host page. CSV uses the xlsx editor path. Other frame
            // navigations are left alone.
            core.FrameNavigationStarting += (_, e) => { var format = OfficeLocalFile.Format(FilePath) == "csv" ? "xlsx" : OfficeLocalFile.Format(FilePath); if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Authority) == new Uri(_hostBaseUrl).GetLeftPart(UriPartial.Authority) && uri.AbsolutePath == "/" + format + "/local") PrepareNavigation(e); };
            // 同样拦截内容新窗口，避免嵌套页面绕过当前编辑器。
            core.NewWindowRequested += (_, e) => { e.Handled = true; };
            // The default dialogs are switched off so that ScriptDialogOpening shows the page's
            // alerts, confirms and prompts as WPF dialogs owned by this window.
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.ScriptDialogOpening += (_, e) => {
                // For beforeunload, Accept is not called, so the page stays loaded and the unsaved
                // content is kept.
                if (e.Kind == CoreWebView2ScriptDialogKind.Beforeunload) { ShowError("文件仍在编辑、处理或保存中，请完成保存后再刷新；当前内容仍保留。"); return; }
                // An alert is accepted after the user dismisses it. A confirm is accepted only on
                // confirmation. A prompt is accepted with the entered text unless the user cancels
                // and the result is null.
                if (e.Kind == CoreWebView2ScriptDialogKind.Alert) { ConfirmDialog.Show(Window.GetWindow(this), "文件编辑器", e.Message, "确定", false); e.Accept(); }
                else if (e.Kind == CoreWebView2ScriptDialogKind.Confirm) { if (ConfirmDialog.Show(Window.GetWindow(this), "文件编辑器", e.Message, "确定", false)) e.Accept(); }
                else if (e.Kind == CoreWebView2ScriptDialogKind.Prompt) { var value = ConfirmDialog.Prompt(Window.GetWindow(this), e.Message, e.DefaultText); if (value != null) { e.ResultText = value; e.Accept(); } }
            };
            core.Settings.AreDevToolsEnabled = false;
            // An unsupported format makes Format return null. The throw lands in the catch below
            // and appears as an initialization error.
            core.Navigate(_hostBaseUrl + "/office-native-host.html?format=" + (OfficeLocalFile.Format(FilePath) ?? throw new IOException("不支持的文件格式")));
            // Waits 150 seconds for Word copies and 30 seconds otherwise. If neither open nor load
            // has happened by then, a hint is shown. Nothing is cancelled.
            await Task.Delay(TimeSpan.FromSeconds(OfficeLocalFile.IsWordCopy(FilePath) ? 150 : 30));
            if (!_opened && !_loaded && !_disposed) ShowError("编辑器未就绪。请确认云文档已部署本地文件宿主页；可先用系统程序打开文件。");
        }
        catch (Exception ex) { ShowError("编辑器初始化失败：" + ex.Message); }
    }
    /// <summary>
    /// Fails every outstanding request with an IOException so their awaiters stop, and cancels any
    /// running conversion. The values are copied with ToArray before being completed.
    /// </summary>
    private void CancelPageRequests()
    {
        _conversion?.Cancel();
        foreach (var request in _requests.Values.ToArray()) request.TrySetException(new IOException("编辑器页面已刷新，请重新读取当前文件状态"));
        _requests.Clear();
    }
    /// <summary>
    /// Shared by host-page and inner-frame navigations. A navigation is let through only when no
    /// unsaved or saving state would be lost.
    /// </summary>
    private void PrepareNavigation(CoreWebView2NavigationStartingEventArgs e)
    {
        // Navigation is refused after close or dispose and after an account switch.
        if (_disposed || _closed || !IsCurrentIdentity)
        { e.Cancel = true; return; }
        // 订阅点始终存在；在放弃路由前先取消，避免磁盘读写期间未保存修改被丢弃。
        if (_dirty || _saving)
        {
            e.Cancel = true;
            ShowError(_saving ? "文件正在保存，请完成后再刷新。" : "当前有未保存的修改，请先保存后再刷新；修改仍保留在编辑器中。");
            return;
        }
        // Before the first ready there is no page state to tear down, so the initial navigation
        // proceeds untouched.
        if (_instance == null)
            return;
        // Sets _navigating so SendAsync and RequireInstance refuse until a new page posts ready.
        // The watch and autosave timers stop and pending requests fail. The ready handler later
        // clears _navigating.
        _navigating = true;
        _loaded = false;
        _opened = false;
        _watch.Stop();
        _autoSave.Stop();
        CancelPageRequests();
        ShowError("正在重新打开文件编辑器…");
    }
    /// <summary>
    /// Called after each await in the open, check and save flows. For example, if the page reloads
    /// as instance B while A's open is still reading the disk, _instance becomes B and A's flow
    /// throws at its next check instead of sending stale data.
    /// </summary>
    private void RequireInstance(string instance)
    {
        if (IsClosed || !IsCurrentIdentity || _navigating || _instance != instance)
            throw new IOException("编辑器页面或账号已变化，请重新读取当前文件状态");
    }
    /// <summary>
    /// Runs on the dispatcher. It acts only while the web view shows the host page, opening the
    /// fullscreen window on the first request and closing it on the next.
    /// </summary>
    private void ToggleFullscreen() => Dispatcher.BeginInvoke(() =>
    {
        if (_disposed || !IsHost(_web.CoreWebView2?.Source))
        {
            return;
        }

        // Opening detaches the control from its ContentControl parent and hands it to a
        // FilePreviewWindow. Any other kind of parent makes the request do nothing.
        if (_fullscreenWindow == null)
        {
            // WPF 的 WebView2 合成控件不能被重新挂载，否则产生后台 UI 线程且无法关闭。
            if (Parent is not ContentControl parent || !ReferenceEquals(parent.Content, this))
            {
                return;
            }
            parent.Content = null;
            try
            {
                // The close callback clears the window field and puts the control back into its
                // old parent, but only if that slot is still empty and the control is still live.
                // It then republishes the state.
                var window = new FilePreviewWindow(FilePath, this, () =>
                {
                    _fullscreenWindow = null;
                    if (!_disposed && !IsClosed && parent.Content == null)
                    {
                        parent.Content = this;
                    }
                    PublishFullscreen();
                });
                _fullscreenWindow = window;
                window.Show();
                // Maximized after Show so that the window first exists and then fills the screen.
                window.WindowState = WindowState.Maximized;
                PublishFullscreen();
            }
            catch (Exception ex)
            {
                // On failure, whatever window was created is closed. If the control still has no
                // parent after that, it is put back into the original slot.
                _fullscreenWindow?.Close();
                _fullscreenWindow = null;
                if (Parent == null)
                {
                    parent.Content = this;
                }
                PublishFullscreen();
                ShowError("无法放大全屏窗口：" + ex.Message);
            }
        }
        else
        {
            // A second request only closes the window. The close callback does the reattaching.
            _fullscreenWindow?.Close();
        }
    });
    internal void SynchronizeNativeHost() => _nativeHost?.Synchronize();
    /// <summary>
    /// Tells the page whether the fullscreen window is open. It also reports whether an independent
    /// window can be offered, which needs a handler and a host that is not already a
    /// FilePreviewWindow, and whether document chat is available and visible. The two "Version"
    /// fields are 1 or 0 flags.
    /// </summary>
    internal void PublishFullscreen()
    {
        SynchronizeNativeHost();
        if (_disposed || _instance == null || _web.CoreWebView2 is not { } core) return;
        var message = new JsonObject { ["proto"]=Protocol,["type"]="fullscreen_changed",["instanceId"]=_instance,["documentKey"]=_documentKey,["payload"]=new JsonObject { ["active"]=_fullscreenWindow != null,
            ["independentWindowVersion"]=OpenIndependentRequested != null && Window.GetWindow(this) is not FilePreviewWindow ? 1 : 0,
            ["documentChatVersion"]=Window.GetWindow(this) is FilePreviewWindow ? 1 : 0,["documentChatVisible"]=Window.GetWindow(this) is FilePreviewWindow w && w.IsDocumentChatVisible(this)} };
        core.PostWebMessageAsJson(message.ToJsonString());
    }
    /// <summary>
    /// Used for progress text as well as errors. Before loading the layer covers both rows. After
    /// loading it covers only row 0 so the editor stays in view.
    /// </summary>
    private void ShowError(string message) { _status.Text = message; Grid.SetRowSpan(_statusLayer, _loaded ? 1 : 2); _statusLayer.Visibility = Visibility.Visible; }
    /// <summary>
    /// Clipboard replies carry no reqId. The page matches them by the requestId inside the payload.
    /// </summary>
    private void ClipboardReply(string type,JsonObject payload)
    {
        if(_disposed||_web.CoreWebView2 is not {}core)return;
        core.PostWebMessageAsJson(new JsonObject{["proto"]=Protocol,["type"]=type,["instanceId"]=_instance,["documentKey"]=_documentKey,["payload"]=payload}.ToJsonString());
    }
    private async Task HandlePrivateClipboardAsync(JsonObject payload,string instance,string key)
    {
        var request=payload["requestId"]?.GetValue<string>();
        // A request needs a hyphenated ("D" format) GUID and must match the current instance and
        // key. Anything else is dropped without a reply.
        if(!Guid.TryParseExact(request,"D",out _)||instance!=_instance||key!=_documentKey)return;
        try
        {
            // Only spreadsheet formats take part in the private clipboard.
            if(!IsCurrentIdentity||OfficeLocalFile.Format(FilePath) is not ("xlsx"or"csv"))throw new IOException("账号或文件已变化，请重新复制");
            var token=payload["token"]?.GetValue<string>()??"";
            var kind=payload["kind"]?.GetValue<string>();
            string data=null;
            // A put stores the data under tenant, user and token. The reply then has ok true and a
            // null data field.
            if(kind=="put")ClipboardSnapshots.Put(_tenant,_user,token,payload["data"]?.GetValue<string>()??"");
            else if(kind=="get")
            {
                // A get polls up to 20 times at 50 ms, about one second in total, because the
                // matching put may land slightly later. If nothing is found, the reply still has
                // ok true and null data.
                for(var attempt=0;attempt<20;attempt++)
                {
                    // Stops silently if the editor is disposed, the account changes or the
                    // document key changes while polling.
                    if(_disposed||!IsCurrentIdentity||key!=_documentKey)return;
                    data=ClipboardSnapshots.Read(_tenant,_user,token);
                    if(data!=null)break;
                    await Task.Delay(50);
                }
            }
            else throw new IOException("内部剪贴板操作无效");
            // Checked again after the awaits so that a reply never reaches a page that replaced
            // the one that asked.
            if(_disposed||!IsCurrentIdentity||instance!=_instance||key!=_documentKey)return;
            ClipboardReply("clipboard_private.result",new JsonObject{["requestId"]=request,["ok"]=true,["data"]=data});
        }
        catch(Exception ex)
        {
            // Only IOException messages are passed on to the page. Other exceptions are replaced
            // by a generic text.
            ClipboardReply("clipboard_private.result",new JsonObject{["requestId"]=request,["ok"]=false,["message"]=ex is IOException?ex.Message:"内部剪贴板操作失败，请重新复制"});
        }
    }
    /// <summary>
    /// Handles every message from the page. All exceptions end in the catch at the bottom, since an
    /// async void handler must not throw.
    /// </summary>
    private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from anything other than the host page are ignored.
        if (IsClosed || !IsHost(e.Source)) return;
        // Assigned as soon as the instance is parsed, so the catch can show errors from the
        // current page and only log those from other instances.
        string messageInstance = null;
        try
        {
            var message = JsonNode.Parse(e.WebMessageAsJson)?.AsObject(); if (message?["proto"]?.GetValue<string>() != Protocol) return;
            var type = message["type"]?.GetValue<string>(); var instance = messageInstance = message["instanceId"]?.GetValue<string>(); var payload = message["payload"]?.AsObject() ?? new();
            // A new page instance has appeared. The control takes it over, reads the file and
            // opens it, with RequireInstance guarding each await.
            if (type == "ready")
            {
                // A ready message is ignored when its instance is empty, already current or
                // retired, or when the account has changed.
                if (string.IsNullOrEmpty(instance) || instance == _instance || _retiredInstances.Contains(instance) || !IsCurrentIdentity) return;
                // The page must list this file's format and support save confirmation. Otherwise
                // the thrown message tells the user the deployment is too old.
                if ((payload["formats"] as JsonArray)?.Any(f => f?.GetValue<string>() == OfficeLocalFile.Format(FilePath)) != true) throw new IOException("云文档尚不支持此格式的本地宿主，请更新云文档部署");
                if (payload["saveConfirmation"]?.GetValue<bool>() != true) throw new IOException("编辑器不支持写盘确认，请更新云文档");
                // Keeps a read-only choice the user made across a page reload.
                var keepReadOnly = IsReadOnly;
                // 成功加载新文档前保持当前实例可回退；页面确认 ready 后才清理并继续。
                _watch.Stop(); _autoSave.Stop(); CancelPageRequests();
                // The previous instance is retired so that its late messages or a repeated ready
                // are ignored.
                if (_instance != null) _retiredInstances.Add(_instance);
                // References belong to the old page and are dropped. Reference UI is decided again
                // from this page's commands.
                _referenceUi = false; References.Clear();
                // _documentKey is cleared and is set again when the page echoes _key.
                _instance = instance; _documentKey=null; _navigating = false;
                _dirty = _opened = _loaded = _hasConflict = false; _autoSaveRevision = null; _lastTitle = null; _diskStamp = null;
                _referenceUi = payload["commands"] is JsonArray commands && commands.Any(c=>c?.GetValue<string>()=="set_references");
                ShowError("正在重新打开 " + Path.GetFileName(FilePath) + "…");
                // The theme is sent first, then the copy export version if the page offers it.
                // RequireInstance runs after each await.
                await SendAsync("configure", new() { ["theme"] = ThemeManager.Shared.IsDarkMode ? "dark" : "light" }); RequireInstance(instance);
                if (payload["copyExportVersion"]?.GetValue<int>() == 1) await SendAsync("configure", new() { ["copyExportVersion"] = 1 }); RequireInstance(instance);
                // Reads the disk snapshot and checks writability. A file that cannot be written
                // sets _originalReadOnly, which forces save-as later.
                var snapshot = await OfficeLocalFile.ReadAsync(FilePath); RequireInstance(instance); var writable = await OfficeLocalFile.CanWriteAsync(FilePath); _originalReadOnly = !writable;
                RequireInstance(instance); _lastDiskSeen = _baseline = snapshot.Baseline;
                // May upload a legacy .doc or .xls file for conversion before building the open
                // payload.
                var openPayload = await OpenPayloadAsync(snapshot, instance); RequireInstance(instance);
                var opened = await SendAsync("open", openPayload); RequireInstance(instance);
                _ = SyncReferencesAsync();
                // Setting _opened stops the init timeout in InitializeAsync from showing its hint.
                PublishFullscreen(); _opened = true;
                // The private clipboard is announced only for spreadsheet files whose page
                // advertises version 1.
                if (payload["privateClipboardVersion"]?.GetValue<int>() == 1 && OfficeLocalFile.Format(FilePath) is "xlsx" or "csv")
                    ClipboardReply("clipboard_private.ready",new JsonObject{["version"]=1});
                // If the page found a history or draft, a history whose baseline matches is
                // restored without asking, and any other case asks the user. After a restore, a
                // baseline that differs from disk sets _hasConflict. For example, draft X against
                // disk Y forces save-as and forbids overwriting the original.
                if (opened["recovery"] is JsonObject recovery)
                {
                    var history = recovery["kind"]?.GetValue<string>()=="history";
                    var answer = history && recovery["baselineMatches"]?.GetValue<bool>()==true ? MessageBoxResult.Yes : MessageBox.Show(Window.GetWindow(this), history ? "发现此文件的 AI 操作历史，但磁盘原件已变化。是否恢复这份历史版本？\n恢复后请另存为。" : "发现此文件未保存的恢复草稿。是否恢复？\n若磁盘原件已变化，恢复后请另存为。", "恢复文件", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Yes)
                    {
                        var restored = await SendAsync("recover_draft", new());
                        _baseline = restored["identity"]?["baseline"]?.GetValue<string>() ?? _baseline;
                        _hasConflict = _baseline != _lastDiskSeen;
                    }
                    else await SendAsync("discard_draft", new());
                }
                RequireInstance(instance);
                // Switches to read-only when the disk file cannot be written or the user had
                // chosen read-only before. Otherwise the control reports local editing.
                if (_originalReadOnly || keepReadOnly) await SetReadOnlyAsync(true);
                else { IsReadOnly = false; ModeChanged?.Invoke(_originalReadOnly ? "原件只读 · 修改后请另存" : "本地编辑"); }
                RequireInstance(instance);
                // Only now is the file remembered, the status layer hidden and the disk watch
                // started.
                OfficeFileMenu.Remember(FilePath); _statusLayer.Visibility = Visibility.Collapsed; _watch.Start(); return;
            }
            // Every other message type must come from the current instance.
            if (instance != _instance) return;
            // A message is accepted when it carries the current key or the pending key. A message
            // without a key is accepted only while _documentKey is still null, before the first
            // echo.
            var documentKey = message["documentKey"]?.GetValue<string>(); if (documentKey != _key && (_pendingKey == null || documentKey != _pendingKey) && (_documentKey != null || documentKey != null)) return;
            // The page has confirmed a save under the new key. Path, key and baseline switch over,
            // references are cleared and the read-only flag is reset. The conversation is rebound
            // only when the path really changed, compared case-insensitively.
            if (_pendingKey != null && documentKey == _pendingKey)
            {
                var oldPath = FilePath; _key = documentKey; OwnedPath = FilePath = _pendingPath; _lastDiskSeen = _baseline = _pendingBaseline;
                References.Clear();
                // 另存目标都是磁盘可写原件；确认后须与 ready 一样恢复保存/关闭状态。
                _originalReadOnly = false;
                OfficeFileMenu.Remember(FilePath); _pendingKey = _pendingPath = _pendingBaseline = null;
                if (!oldPath.Equals(FilePath, StringComparison.OrdinalIgnoreCase)) _=OfficeEditorRegistry.RebindConversationAsync(this, oldPath);
            }
            // The first message carrying _key establishes _documentKey. After that, requests and
            // guards use it.
            if (documentKey == _key) _documentKey = documentKey;
            // 文档变化后立即废弃引用；刷新高亮前若再次编辑，也绝不恢复旧修订。
            if (payload["revision"] is JsonValue revisionValue && revisionValue.TryGetValue<int>(out var documentRevision) && documentKey == _documentKey)
                References.Invalidate(instance, documentKey, documentRevision);
            // Private clipboard traffic is handled on its own and skips the dirty, loaded and
            // title updates below.
            if (type == "clipboard_private")
            {
                await HandlePrivateClipboardAsync(payload,instance,documentKey);
                return;
            }
            if (type == "fullscreen_requested" && documentKey == _documentKey)
            {
                ToggleFullscreen();
                return;
            }
            if (type == "independent_window_requested" && documentKey == _documentKey && Window.GetWindow(this) is not FilePreviewWindow)
            {
                OpenIndependentRequested?.Invoke();
                return;
            }
            // The document chat is opened through the dispatcher, and only if the control is still
            // in the same preview window by then.
            if (type == "document_chat_requested" && documentKey == _documentKey && Window.GetWindow(this) is FilePreviewWindow documentWindow)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!IsClosed && IsCurrentIdentity && Window.GetWindow(this) == documentWindow) documentWindow.ShowDocumentChat(this); // 受控窗口停靠在独立文件预览中
                });
                return;
            }
            // The request must carry a target and an integer expectedRevision equal to the page's
            // current revision. "add" captures the selection, then shows the chat or attaches a
            // conversation. "remove" deletes matching ranges. Errors reach the catch and are
            // shown. There is no return, so the flag updates below still run.
            if (type == "reference_requested" && _referenceUi && OfficeLocalFile.Format(FilePath) is "xlsx" or "csv")
            {
                if (payload["target"] is not JsonObject target || payload["expectedRevision"] is not JsonValue expectedValue || !expectedValue.TryGetValue<int>(out var expectedRevision)) throw new IOException("引用请求缺少选区或修订");
                if ((await SendAsync("get_state", new()))["revision"]?.GetValue<int>() != expectedRevision) throw new IOException("文档已修改，请重新选择后引用");
                if (payload["action"]?.GetValue<string>() == "add") { await CaptureSelectionAsync(target, expectedRevision); if (Window.GetWindow(this) is FilePreviewWindow previewWindow) previewWindow.ShowDocumentChat(this); else await OfficeEditorRegistry.AttachConversationAsync(this); }
                else if (payload["action"]?.GetValue<string>() == "remove") References.RemoveRanges(target["sheetId"].GetValue<string>(), target["range"].GetValue<string>());
                else throw new IOException("引用操作无效");
                await SyncReferencesAsync();
            }
            // Dirty and loaded change only when the payload contains their keys. A null value
            // counts as false.
            if (payload.ContainsKey("dirty")) _dirty = payload["dirty"]?.GetValue<bool>() ?? false;
            if (payload.ContainsKey("loaded")) _loaded = payload["loaded"]?.GetValue<bool>() ?? false;
            // Markdown autosave debounce: a clean document stops the timer, and a new revision
            // restarts it. For example, revisions 5, 6 and 7 within one second keep restarting it,
            // and the save fires 1.5 seconds after revision 7 unless another revision arrives.
            if (OfficeLocalFile.Format(FilePath) == "markdown" && payload["revision"] is JsonValue revision && revision.TryGetValue<int>(out var value))
            {
                if (!_dirty) _autoSave.Stop();
                else if (_autoSaveRevision != value) { _autoSave.Stop(); _autoSave.Start(); }
                _autoSaveRevision = value;
            }
            var name = payload["name"]?.GetValue<string>();
            if (name != null)
            {
                // The title gets " *" while dirty, and TitleChanged fires only when the text
                // actually changes.
                var title = name + (_dirty ? " *" : "");
                if (title != _lastTitle) { _lastTitle = title; TitleChanged?.Invoke(title); }
            }
            // Remove guarantees each request completes only once. A reply that arrives after a
            // timeout has already removed the entry is ignored. An ok of false becomes an
            // IOException with the page's message.
            if (type?.EndsWith(".result", StringComparison.Ordinal) == true && message["reqId"]?.GetValue<string>() is { } reqId && _requests.Remove(reqId, out var done))
            {
                if (payload["ok"]?.GetValue<bool>() ?? false) done.TrySetResult(payload);
                else done.TrySetException(new IOException(payload["message"]?.GetValue<string>() ?? "编辑器操作失败"));
            }
            // Saves and copies started by the page run later on the dispatcher and are dropped if
            // the instance or key changed in between. Their errors are shown and logged, not sent
            // back from here.
            if (type is "save_requested" or "copy_requested")
            {
                var sourceInstance = _instance;
                var sourceKey = _documentKey;
                    Dispatcher.BeginInvoke(async () =>
                    {
                        if (_disposed || _closed || _instance != sourceInstance || _documentKey != sourceKey)
                        {
                            return;
                        }
                        try
                        {
                            if (type == "copy_requested") await WriteCopyAsync(payload);
                            else await WriteSnapshotAsync(payload);
                        }
                        catch (Exception ex) { ShowError(ex.Message); Logger.Warn("[OfficeEditor] " + ex.Message); }
                    });
                }
            // The page reports a transfer failure. The message is only displayed.
            if (type == "relay_error") ShowError(payload["message"]?.GetValue<string>() ?? "文件传输失败");
        }
        catch (Exception ex) { if (messageInstance == null || messageInstance == _instance) ShowError(ex.Message); Logger.Warn("[OfficeEditor] " + ex.Message); }
    }
    /// <summary>
    /// Builds the payload for open or reload. Legacy .doc and .xls files are uploaded through a
    /// 150-second HTTP client, renamed to .docx or .xlsx and validated. Other formats pass their
    /// bytes through unchanged.
    /// </summary>
    private async Task<JsonObject> OpenPayloadAsync(OfficeLocalFile.Snapshot snapshot, string instance)
    {
        var name = Path.GetFileName(FilePath);
        var bytes = snapshot.Bytes;
        var extension = Path.GetExtension(FilePath).ToLowerInvariant();
        if (extension is ".doc" or ".xls")
        {
            // A conversion already in progress is cancelled, and the new token is stored so close,
            // navigation and Dispose can cancel this one.
            _conversion?.Cancel();
            using var cancellation = new CancellationTokenSource();
            _conversion = cancellation;
            try
            {
                ShowError("正在上传旧版文件到云端转换；本地原件保持不变，可关闭窗口取消…");
                using var http = ApiHttp.Create(TimeSpan.FromSeconds(150), false);
                bytes = await OfficeCloudConverter.ConvertAsync(bytes, extension, new Uri(_config.ApiBaseUrl), http, cancellation.Token);
                RequireInstance(instance);
                name = Path.ChangeExtension(name, extension == ".doc" ? ".docx" : ".xlsx");
                OfficeLocalFile.Validate(name, bytes);
            }
            finally { if (ReferenceEquals(_conversion, cancellation)) _conversion = null; }
        }
        RequireInstance(instance);
        // The tenant, user, document key and disk baseline go along with the bytes, so the page
        // can tie drafts and history to this file and identity.
        return new() { ["name"] = name, ["base64"] = Convert.ToBase64String(bytes), ["documentKey"]=_key, ["tenantCode"]=_tenant, ["userId"]=_user, ["baseline"]=snapshot.Baseline };
    }
    /// <summary>
    /// Sends one request and waits for the ".result" message with the same reqId. It fails when the
    /// page is not ready, the account changed, the wait times out, or the page instance changed
    /// before the reply arrived.
    /// </summary>
    internal async Task<JsonObject> SendAsync(string type, JsonObject payload)
    {
        if (_disposed || _closed || _navigating || !IsCurrentIdentity || _instance == null || _web.CoreWebView2 == null) throw new IOException("文件编辑器未就绪");
        var requestInstance = _instance;
        // The id is a 32-hex-digit GUID. RunContinuationsAsynchronously keeps the caller's
        // continuation from running inside OnMessage when the reply completes it.
        var id = Guid.NewGuid().ToString("N"); var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously); _requests[id] = done;
        try
        {
            _web.CoreWebView2.PostWebMessageAsJson(new JsonObject { ["proto"]=Protocol,["type"]=type,["reqId"]=id,["instanceId"]=_instance,["documentKey"]=_documentKey,["payload"]=payload }.ToJsonString());
            // Open and reload of Word copies may take 150 seconds. Every other request gets 45
            // seconds. On timeout the finally removes the entry, so a late reply is ignored.
            var timeoutSeconds = type is "open" or "reload" && OfficeLocalFile.IsWordCopy(FilePath) ? 150 : 45;
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))); if (!done.Task.IsCompleted) throw new TimeoutException("编辑器操作超时；未确认保存的修改仍保留，请查询状态后重试");
            var result = await done.Task;
            // Even a successful reply is rejected if the page instance changed while waiting.
            RequireInstance(requestInstance);
            return result;
        }
        finally { _requests.Remove(id); }
    }
    /// <summary>
    /// If a write is already running, this waits for it, including its failure, and then returns
    /// without saving again. Otherwise it reads the revision, exports at that revision and writes
    /// the result to disk.
    /// </summary>
    internal async Task SaveAsync(bool saveAs = false, bool automatic = false)
    {
        if(_saving){if(_saveFinished!=null)await _saveFinished.Task;return;}
        var state=await SendAsync("get_state",new());
        // The page refuses a second export while it still waits for a previous save to be
        // confirmed.
        if(state["saving"]?.GetValue<bool>()==true)throw new IOException("已有待确认保存，请稍后重试");
        var output=await SendAsync("export",new(){ ["expectedRevision"]=state["revision"]?.GetValue<int>(),["saveAs"]=saveAs });
        await WriteSnapshotAsync(output, automatic);
    }
    /// <summary>
    /// Converts a CSV file into an .xlsx copy chosen through a dialog. The CSV file and its editor
    /// state are not changed.
    /// </summary>
    internal async Task ExportXlsxCopyAsync(Action<string> notify = null)
    {
        if (OfficeLocalFile.Format(FilePath) != "csv" || !IsCurrentIdentity || _saving) throw new IOException("当前文件不能转换");
        var state = await SendAsync("get_state", new());
        var output = await SendAsync("export_xlsx_copy", new() { ["expectedRevision"] = state["revision"]?.GetValue<int>() });
        var encoded = output["base64"]?.GetValue<string>() ?? throw new IOException("导出缺少文件数据");
        // The same Base64 limit as in WriteSnapshotAsync.
        if (encoded.Length > 69_905_074) throw new IOException("导出超过 50 MB");
        var bytes = Convert.FromBase64String(encoded);
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = Path.ChangeExtension(Path.GetFileName(FilePath), ".xlsx"), DefaultExt = ".xlsx", Filter = "Excel 工作簿|*.xlsx", OverwritePrompt = true };
        // If the user cancels the dialog, nothing happens.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        if (!IsCurrentIdentity || _disposed || _closed) throw new IOException("编辑器或账号已变化，请重新导出");
        if (OfficeLocalFile.Format(dialog.FileName) != "xlsx") throw new IOException("请选择 .xlsx 扩展名");
        if (OfficeEditorRegistry.OtherHolds(dialog.FileName, this)) throw new IOException("目标文件已在另一个编辑器中打开，请换一个文件名");
        // The target's current baseline, or null when the file does not exist, is passed to
        // OfficeLocalFile.SaveAsync with the bytes.
        var expected = File.Exists(dialog.FileName) ? (await OfficeLocalFile.ReadAsync(dialog.FileName)).Baseline : null;
        if (!IsCurrentIdentity || _disposed || _closed) throw new IOException("编辑器或账号已变化，请重新导出");
        await OfficeLocalFile.SaveAsync(dialog.FileName, bytes, expected);
        // When the page says the copy should not open in the editor, the user is told so.
        // Otherwise the copy opens in a chat.
        if (output["openInEditor"]?.GetValue<bool>() == false) { notify?.Invoke("XLSX 副本已导出；副本较大，请使用 Excel/WPS 打开。CSV 原文件及未保存状态保留。"); return; }
        await OfficeEditorRegistry.OpenInChatAsync(dialog.FileName);
    }

    /// <summary>
    /// Writes a result copy that the page asked for to a path the user chooses. The page always
    /// receives a confirm_copy for the copyId, success or failure.
    /// </summary>
    private async Task WriteCopyAsync(JsonObject output)
    {
        var copyId=output["copyId"]?.GetValue<string>()??throw new IOException("副本缺少确认编号");
        // The "copy:" prefix keeps copy ids apart from save ids in the same set.
        if(!_writes.Add("copy:" + copyId))return;
        // Makes sure only the call that set _saving clears it, so a refused call does not end
        // another call's save.
        var acquired=false;
        try
        {
            if(!IsCurrentIdentity||_saving||_disposed||_closed)throw new IOException("文件或账号已变化，请重新导出");
            _saving=true;acquired=true;
            var name=output["copyName"]?.GetValue<string>()??"副本.bin";
            // The name must be a bare file name with no directory parts or invalid characters.
            if(name!=Path.GetFileName(name)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new IOException("副本名称无效");
            var encoded=output["base64"]?.GetValue<string>()??throw new IOException("副本缺少字节");
            if(encoded.Length>69_905_074)throw new IOException("副本超过 50 MB");
            var bytes=Convert.FromBase64String(encoded);
            var dialog=new Microsoft.Win32.SaveFileDialog{FileName=name,Filter="导出文件|*.*",OverwritePrompt=true};
            // A cancelled dialog still sends a failure confirmation but shows no error.
            if(dialog.ShowDialog(Window.GetWindow(this))!=true)throw new OperationCanceledException("已取消结果另存");
            var target=Path.GetFullPath(dialog.FileName);
            // The copy may not overwrite the file being edited or any file another editor holds.
            if(target.Equals(FilePath,StringComparison.OrdinalIgnoreCase)||OfficeEditorRegistry.OtherHolds(target,this))
                throw new IOException("不能覆盖当前或其他已打开的文件");
            string expected=null;
            // An existing target is hashed with SHA-256 into lowercase hex on the thread pool, and
            // files over MaxBytes are refused. That hash is passed to SaveCopyAsync as the
            // expected content.
            if(File.Exists(target))
                expected=await Task.Run(()=>
                {
                    using var stream=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read);
                    if(stream.Length>OfficeLocalFile.MaxBytes)throw new IOException("目标文件超过 50 MB，请选择其他路径");
                    using var hash=System.Security.Cryptography.SHA256.Create();
                    return Convert.ToHexString(hash.ComputeHash(stream)).ToLowerInvariant();
                });
            if(!IsCurrentIdentity||_disposed||_closed)throw new IOException("账号或编辑器已变化");
            await OfficeLocalFile.SaveCopyAsync(target,bytes,expected);
            await SendAsync("confirm_copy",new(){["copyId"]=copyId,["success"]=true});
        }
        catch(Exception ex)
        {
            // The failure confirmation is best effort. Its own errors are swallowed so the
            // original error is the one shown.
            try{await SendAsync("confirm_copy",new(){["copyId"]=copyId,["success"]=false,["message"]=ex.Message});}catch{}
            if(ex is not OperationCanceledException)ShowError(ex.Message);
        }
        finally{if(acquired)_saving=false;}
    }

    /// <summary>
    /// Writes exported bytes to disk and confirms to the page. The path switch waits for the page's
    /// echo in OnMessage.
    /// </summary>
    private async Task WriteSnapshotAsync(JsonObject output, bool automatic=false)
    {
        var saveId = output["saveId"]?.GetValue<string>() ?? throw new IOException("导出缺少保存编号");
        // A repeated saveId returns without writing or confirming.
        if (!_writes.Add(saveId)) return;
        if (_saving) throw new IOException("另一次写盘正在进行");
        // A fresh completion source per write lets SaveAsync callers wait for it. The ContinueWith
        // observes a failure so the task never raises an unobserved exception.
        _saving = true; _saveFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _saveFinished.Task.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);
        try
        {
            var target = FilePath; var expected = output["baseline"]?.GetValue<string>();
            // Automatic saves never open a dialog. In conflict or read-only state they stop here
            // and the edits remain.
            if(automatic && (_hasConflict || _originalReadOnly || IsReadOnly)) throw new IOException("文件已变化或只读，请手动另存为");
            // The save goes through a dialog when there is a conflict or read-only state, when the
            // file is a legacy spreadsheet or a Word copy, or when the export asked for save-as.
            // Otherwise the file is written in place with the baseline from the export.
            if (_hasConflict || _originalReadOnly || OfficeLocalFile.IsLegacySpreadsheet(FilePath) || OfficeLocalFile.IsWordCopy(FilePath) || output["saveAs"]?.GetValue<bool>() == true)
            {
                // 冲突、只读、Word 导出和旧版转换均不覆盖原文件。
                var extension = OfficeLocalFile.SaveExtension(FilePath);
                var dialog = new Microsoft.Win32.SaveFileDialog { FileName = Path.ChangeExtension(Path.GetFileName(FilePath), extension), DefaultExt = extension, Filter = "当前格式|*" + extension, OverwritePrompt = true };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) throw new OperationCanceledException("已取消另存，修改仍保留");
                target = dialog.FileName;
                // Converted Word and legacy spreadsheet files must be saved as .docx or .xlsx
                // copies, and every format must keep its own extension.
                if (OfficeLocalFile.IsWordCopy(FilePath) && !Path.GetExtension(target).Equals(".docx", StringComparison.OrdinalIgnoreCase)) throw new IOException("DOC/DOTX 转换后请选择 .docx 副本");
                if (OfficeLocalFile.IsLegacySpreadsheet(FilePath) && !Path.GetExtension(target).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) throw new IOException("旧 XLS 转换后请选择 .xlsx 副本，不能覆盖原 XLS");
                if (OfficeLocalFile.Format(target) != OfficeLocalFile.Format(FilePath)
                    || (OfficeLocalFile.Format(FilePath) == "xlsx" && !Path.GetExtension(target).Equals(extension, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("另存为须保留当前文件格式，请使用当前格式的扩展名");
                // While in conflict or read-only, the dialog may not point back at the original
                // file.
                if ((_hasConflict || _originalReadOnly) && target.Equals(FilePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("原文件已变化或只读，请选择另一个文件名");
                // The chosen target's current baseline becomes the expected value, or null for a
                // new file.
                expected = File.Exists(target) ? (await OfficeLocalFile.ReadAsync(target)).Baseline : null;
            }
            var encoded = output["base64"]?.GetValue<string>() ?? throw new IOException("导出缺少文件数据");
            // Base64 上限对应 50 MB 原文件；写入前声明长度，避免分配和落盘超限文件。
            if (encoded.Length > 69_905_074) throw new IOException("导出超过 50 MB");
            // Refused if another editor holds the target.
            if (OfficeEditorRegistry.OtherHolds(target, this)) throw new IOException("目标文件已在另一个编辑器中打开，请换一个文件名");
            var bytes = Convert.FromBase64String(encoded);
            var identity = await OfficeLocalFile.SaveAsync(target, bytes, expected);
            // The pending fields are set before confirm_save. OnMessage adopts them when the page
            // echoes the new key. For example, saving a.xlsx as b.xlsx sends b's key, and the next
            // message with that key moves FilePath to b.
            _pendingPath = target; _pendingBaseline = identity;
            _pendingKey = OfficeLocalFile.Key(_tenant, _user, target);
            await SendAsync("confirm_save", new()
            {["saveId"] = saveId, ["success"] = true, ["baseline"] = identity, ["documentKey"] = _pendingKey, ["name"] = Path.GetFileName(target)});
            // A completed save clears the conflict and the status layer.
            _hasConflict = false; _statusLayer.Visibility = Visibility.Collapsed;
            _saveFinished.TrySetResult(true);
        }
        catch (Exception ex)
        {
            // 时间戳/哈希证明原文件已变化；取消或 UI 确认失败时下一轮只是检查，不产生误警。
            if (_pendingPath != null) _hasConflict = true;
            // The failure confirmation is best effort. The exception then reaches _saveFinished
            // waiters and is rethrown to the caller.
            try { await SendAsync("confirm_save", new() { ["saveId"] = saveId, ["success"] = false, ["message"] = ex.Message }); } catch {}
            _saveFinished.TrySetException(ex);
            ShowError(ex.Message); throw;
        }
        finally { _saving = false; _saveFinished = null; }
    }
    /// <summary>
    /// Compares the disk file with the loaded baseline. A clean editor is reloaded from disk, and a
    /// dirty one is marked as in conflict. Force skips the cheap stamp shortcut.
    /// </summary>
    internal async Task CheckExternalAsync(bool force = false)
    {
        // Reentry is refused, so a slow read is never overlapped by the next 3-second tick. Saves,
        // unloaded pages and closed editors are skipped.
        if (_checking || _saving || !_loaded || _disposed || _closed) return;
        _checking = true;
        // Captured so that each later check can drop the result if the page, path or key changed
        // during an await.
        var instance = _instance; var filePath = FilePath; var documentKey = _documentKey;
        try
        {
            // A cheap "ticks:length" stamp, or "missing" when the file does not exist.
            var stamp = await Task.Run(() => { var info = new FileInfo(filePath); return !info.Exists ? "missing" : info.LastWriteTimeUtc.Ticks + ":" + info.Length; });
            RequireInstance(instance);
            if (FilePath != filePath || _documentKey != documentKey || _saving) return;
            // Without force, an unchanged stamp and no conflict skip the full read. PDF files are
            // always read.
            if (!force && OfficeLocalFile.Format(filePath) != "pdf" && stamp == _diskStamp && !_hasConflict) return;
            var snapshot = await OfficeLocalFile.ReadAsync(filePath);
            RequireInstance(instance);
            if (FilePath != filePath || _documentKey != documentKey || _saving) return;
            // Same content under a new stamp: the stamp is recorded so the file is not read again
            // on every tick.
            if (snapshot.Baseline == _baseline) { _diskStamp = stamp; return; }
            var state = await SendAsync("get_state", new());
            RequireInstance(instance);
            if (FilePath != filePath || _documentKey != documentKey || _saving) return;
            // If the page is busy or saving, the check is retried on a later tick.
            if (_saving || state["busy"]?.GetValue<bool>() == true || state["saving"]?.GetValue<bool>() == true) return;
            if (state["dirty"]?.GetValue<bool>() == true)
            {
                // 保留尚未落盘的用户修改；只在新外部快照首次出现时提示。
                if (!_hasConflict || _lastDiskSeen != snapshot.Baseline)
                    ShowError("磁盘文件已变化，当前编辑仍保留。请保存为另一文件，或先处理当前修改再重新打开。");
                _lastDiskSeen = snapshot.Baseline; _diskStamp = stamp; _hasConflict = true; return;
            }
            // The editor is clean, so it is reloaded from the new snapshot, converting legacy
            // files again if needed. Baseline and stamp change only after the reload succeeds.
            var openPayload = await OpenPayloadAsync(snapshot, instance);
            RequireInstance(instance);
            if (FilePath != filePath || _documentKey != documentKey || _saving) return;
            if (_saving || _closed || !IsCurrentIdentity) return;
            // reload 由宿主重建及清理不受信任的浏览器命令；同账号同路径恢复一次性 capability。
            await SendAsync("reload", openPayload);
            RequireInstance(instance);
            if (FilePath != filePath || _documentKey != documentKey || _saving) return;
            _lastDiskSeen = _baseline = snapshot.Baseline; _diskStamp = stamp; _hasConflict = false; _statusLayer.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { if (instance == _instance && !_navigating) ShowError("检查磁盘文件失败：" + ex.Message); }
        finally { _checking = false; }
    }
    /// <summary>
    /// Returns true when the host may close this editor. It asks about unsaved changes and refuses
    /// while work is running.
    /// </summary>
    internal async Task<bool> PrepareCloseAsync()
    {
        if (IsClosed) return true;
        // 旧版文件仍在云端转换；不能让窗口请求 close 后整个窗口释放这段 await。
        if (_conversion != null) { _conversion.Cancel(); _closed=true; _watch.Stop(); _autoSave.Stop(); return true; }
        // Without a page instance there is nothing to save.
        if (_instance == null) { _closed = true; return true; }
        try
        {
            var state = await SendAsync("get_state", new());
            // A page that has not loaded has nothing to save, so the editor closes.
            if (state["loaded"]?.GetValue<bool>() != true) { _closed = true; return true; }
            // 网格不是修改状态的权威来源；合并、排序或 PPT 等操作前必须服从 busy。
            if (state["busy"]?.GetValue<bool>() == true || state["saving"]?.GetValue<bool>() == true || _saving)
            { ShowError("文件正在处理，请完成后再关闭"); return false; }
            // Cancel keeps the editor open. Confirm saves first, and a failed or cancelled save
            // lands in the catch, so the editor stays open. The remaining choice closes and
            // discards the changes.
            var discard=false; if (state["dirty"]?.GetValue<bool>() == true)
            {
                var choice = ConfirmDialog.ShowSaveChanges(Window.GetWindow(this), Path.ChangeExtension(Path.GetFileName(FilePath), OfficeLocalFile.SaveExtension(FilePath)));
                if(choice==ConfirmDialog.Choice.Cancel)return false;
                if(choice==ConfirmDialog.Choice.Confirm)await SaveAsync();
                else discard=true;
            }
            // _closed is set only after the page accepts request_close.
            await SendAsync("request_close", new(){["discard"]=discard}); _closed = true; _watch.Stop(); _autoSave.Stop(); return true;
        }
        catch (Exception ex) { ShowError("尚未关闭：" + ex.Message); return false; }
    }
    /// <summary>
    /// Theme failures are ignored. The page only misses a colour update.
    /// </summary>
    internal async Task SetThemeAsync()
    {
        if (_instance != null && !IsClosed) try { await SendAsync("configure", new() { ["theme"] = ThemeManager.Shared.IsDarkMode ? "dark" : "light" }); } catch {}
    }
    /// <summary>
    /// Switching to edit mode checks disk writability again first. IsReadOnly and ModeChanged
    /// change only after the page accepts set_mode.
    /// </summary>
    internal async Task SetReadOnlyAsync(bool readOnly)
    {
        if(!readOnly && !await OfficeLocalFile.CanWriteAsync(FilePath))throw new IOException("文件被占用或不可写，请解除占用后再编辑，或另存为");
        await SendAsync("set_mode", new() { ["mode"] = readOnly ? "view" : "edit" }); IsReadOnly = readOnly; ModeChanged?.Invoke(readOnly ? "只读" : "本地编辑");
    }
    /// <summary>
    /// Merges bursts of changes: each call sets the pending flag, and only the first runs the loop.
    /// For example, three Changed events during one round cause exactly one more round, each
    /// sending references for the current revision.
    /// </summary>
    private async Task SyncReferencesAsync()
    {
        if (!_referenceUi || IsClosed || _documentKey == null) return;
        _referenceSyncPending = true;
        if (_referenceSyncing) return;
        _referenceSyncing = true;
        try
        {
            while(_referenceSyncPending && !IsClosed)
            {
                _referenceSyncPending = false;
                var state = await SendAsync("get_state", new());
                await SendAsync("set_references", new() { ["expectedRevision"] = state["revision"].GetValue<int>(), ["items"] = References.Snapshot(_instance,_documentKey,state["revision"].GetValue<int>()) });
            }
        }
        catch (Exception ex) { Logger.Warn("[OfficeEditor] 引用高亮同步失败：" + ex.Message); }
        finally { _referenceSyncing = false; }
    }
    /// <summary>
    /// Reads the user's current selection in a format-specific way, checks it against the revision
    /// and adds it as a reference. It throws with a message for the user when the selection is
    /// empty, too large or out of date.
    /// </summary>
    internal async Task CaptureSelectionAsync(JsonObject requestedTarget=null,int? requestedRevision=null)
    {
        var instance = _instance; var document = _documentKey;
        var state = await SendAsync("get_state", new());
        var revision = state["revision"].GetValue<int>();
        // A request from the page must still see the revision it was made at.
        if(requestedRevision!=null && revision!=requestedRevision.Value)throw new IOException("文档已修改，请重新选择后引用");
        var context = await SendAsync("read_context", new() { ["expectedRevision"] = revision, ["count"] = 100 });
        JsonObject selection;
        // Markdown and HTML use source offsets. From 10 to 25 reads 15 characters, and a result of
        // any other length means the source changed in between.
        if (OfficeLocalFile.Format(FilePath) is "markdown" or "html" && context["selection"] is JsonObject source)
        {
            var sourceFrom = source["from"].GetValue<int>(); var sourceTo = source["to"].GetValue<int>();
            if (sourceTo <= sourceFrom || sourceTo - sourceFrom > 16_000) throw new IOException("请在源码中选择 1–16000 字引用");
            var sourceMemory = await SendAsync("read_context", new() { ["expectedRevision"]=revision,["query"]="source",["from"]=sourceFrom,["count"]=sourceTo-sourceFrom });
            var sourceText = sourceMemory["source"].GetValue<string>();
            if (sourceText.Length != sourceTo - sourceFrom) throw new IOException("选区已变化，请重新选择");
            selection = JsonNode.Parse(source.ToJsonString())!.AsObject(); selection["text"] = sourceText;
        }
        else if (OfficeLocalFile.Format(FilePath) is "xlsx" or "csv")
        {
            // Spreadsheets need a range with a sheet id and range text that match the requested
            // target, if one was given. A truncated range is rejected.
            if ((await SendAsync("read_context", new() { ["expectedRevision"]=revision,["query"]="selection" }))["selection"] is not JsonObject grid || grid["kind"]?.GetValue<string>() != "range" || string.IsNullOrWhiteSpace(grid["sheetId"]?.GetValue<string>()) || string.IsNullOrWhiteSpace(grid["range"]?.GetValue<string>())) throw new IOException("请先在表格网格中选择需要引用的单元格区域");
            if(requestedTarget!=null && (grid["sheetId"]?.GetValue<string>()!=requestedTarget["sheetId"]?.GetValue<string>() || grid["range"]?.GetValue<string>()!=requestedTarget["range"]?.GetValue<string>()))throw new IOException("选区已变化，请重新选择后引用");
            if (grid["truncated"]?.GetValue<bool>() == true) throw new IOException("单处引用最多 16000 字，请缩小表格选区");
            selection = JsonNode.Parse(grid.ToJsonString())!.AsObject();
        }
        else if (OfficeLocalFile.Format(FilePath) == "pptx")
        {
            if((await SendAsync("read_context",new JsonObject{["expectedRevision"]=revision,["query"]="selection"}))["selection"] is not JsonObject target)throw new IOException("请先在 PPT 画布选择需要引用的对象");
            // The target is re-parsed for each request because a JsonNode can have only one
            // parent.
            var targetCopy=JsonNode.Parse(target.ToJsonString());
            var objects = await SendAsync("read_context", new() { ["expectedRevision"]=revision,["query"]="objects",["count"]=100,["target"]=JsonNode.Parse(targetCopy!.ToJsonString()) });
            var texts = await SendAsync("read_context", new() { ["expectedRevision"]=revision,["query"]="texts",["count"]=100,["target"]=JsonNode.Parse(targetCopy!.ToJsonString()) });
            selection = OfficePptxReference.Capture(target,objects,texts);
        }
        else if (OfficeLocalFile.Format(FilePath) == "docx" && context["selection"] is JsonObject wordSelection)
        {
            // pi and endPi are paragraph indexes. An empty selection and spans of 50 or more
            // paragraphs are refused. to-from+1 paragraphs of the same part are read at this
            // revision.
            var from = wordSelection["pi"].GetValue<int>(); var to = wordSelection["endPi"].GetValue<int>();
            if (from == to && wordSelection["from"].GetValue<int>() == wordSelection["to"].GetValue<int>()) throw new IOException("请先在文档中选择需要引用的文字");
            if (to < from || to - from >= 50) throw new IOException("单处引用最多 50 段，请缩小选区");
            // 按选区所在 revision 读取段落快照，避免跨页以后引用错段。
            var memory = await SendAsync("read_context", new(){ ["expectedRevision"]=revision,["part"]=wordSelection["part"].GetValue<string>(),["start"]=from,["count"]=to-from+1 });
            var text = new StringBuilder();
            foreach(var paragraph in memory["paragraphs"].AsArray())
            {
                if(paragraph?["truncated"]?.GetValue<bool>()==true)throw new IOException("引用文字过长，请缩小选区");
                var pi=paragraph["pi"].GetValue<int>(); var value=paragraph["text"].GetValue<string>();
                // The first paragraph is cut from "from" and the last up to "to", while middle
                // paragraphs are kept whole, all joined by new lines. For example, paragraph 3
                // from offset 5 and paragraph 4 up to offset 2 give value[5..] and value[..2].
                var start=pi==from ? wordSelection["from"].GetValue<int>() : 0;
                var end=pi==to ? wordSelection["to"].GetValue<int>() : value.Length;
                if(start<0||end<start||end>value.Length)throw new IOException("选区已变化，请重新选择");
                if(text.Length>0)text.AppendLine();
                text.Append(value[start..end]);
            }
            selection = JsonNode.Parse(wordSelection.ToJsonString())!.AsObject();
            selection["text"]=text.ToString();
        }
        else if (context["selection"] is JsonValue selected && selected.TryGetValue<string>(out var selectedText) && !string.IsNullOrWhiteSpace(selectedText))
            selection = new() { ["text"]=selectedText,["page"]=context["page"]?.GetValue<int>(),["readOnlyContent"]=true };
        else
            throw new IOException(OfficeLocalFile.Format(FilePath) is "pptx" or "xlsx" or "csv" ? "此格式暂未提供用户选区引用接口；可在聊天中指定页码、对象或工作表区域" : "请先在文档中选择需要引用的文字；扫描件需先识别文字");
        // Every format shares the 16000-character limit.
        if ((selection["text"]?.GetValue<string>())?.Length > 16_000) throw new IOException("单处引用最多 16000 字，请缩小选区");
        // 目标读取期间可能被关闭、切换账号或收到外部改动；此时丢弃过期选区，避免旧 revision 被写入新身份。
        if (!IsCurrentIdentity || IsClosed || instance != _instance || document != _documentKey || (await SendAsync("get_state", new()))["revision"]?.GetValue<int>() != revision) throw new IOException("文件、选区或账号已变化，请重新选择后引用");
        // Stored under the instance, key and revision captured at the start, all of which were
        // checked again just above.
        References.Add(instance, document, revision, selection);
    }
    /// <summary>
    /// Runs only once. It cancels conversion, clears references, unsubscribes the theme, stops
    /// timers, unregisters, fails pending requests, closes fullscreen and disposes the native host.
    /// Detaching the web view sits in a try because CoreWebView2 is null when initialization never
    /// ran, as for a duplicate editor.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; _conversion?.Cancel(); References.Clear(); ThemeManager.Shared.DarkModeChanged -= OnThemeChanged; _watch.Stop(); _autoSave.Stop(); OfficeEditorRegistry.Unregister(this);
        foreach (var tcs in _requests.Values) tcs.TrySetException(new IOException("编辑器已销毁"));
        _requests.Clear();
        _fullscreenWindow?.Close();
        _nativeHost?.Dispose();
        try { _web.CoreWebView2.WebMessageReceived -= OnMessage; _web.Dispose(); } catch {}
    }
}
