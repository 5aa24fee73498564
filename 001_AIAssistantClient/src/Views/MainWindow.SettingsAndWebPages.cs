/*
 * Drives the sliding file-preview panel, the Ctrl keyboard shortcuts and the settings page, and
 * wires the embedded web pages to native handlers. Closing the preview bumps a generation counter
 * and slides the panel out. It then collapses the grid columns and frees preview resources at idle
 * priority, and each deferred callback checks that counter so a newer open or close wins. The
 * settings page prefers the web version, but when the page does not signal readiness within 20
 * seconds it switches to the native preferences control. GetWebChatContextAsync answers the web
 * chat's context requests (voice, folder picking, session switching, headers) with JSON, and the
 * Forward methods push server events into whichever persona or projects web controls exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;
using Image = System.Windows.Controls.Image;
using WF = System.Windows.Forms;

namespace AIAssistantClient.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Freezes the slide where it is. Passing null to BeginAnimation removes the animation, so
        /// the property drops back to its base value; the captured values are read first and
        /// written back so the panel does not jump.
        /// </summary>
        private void StopPreviewSlideAnimation()
        {
            var currentX = PreviewSlideTransform.X;
            var currentOpacity = PreviewClipHost.Opacity;
            PreviewSlideTransform.BeginAnimation(TranslateTransform.XProperty, null);
            PreviewClipHost.BeginAnimation(OpacityProperty, null);
            PreviewSlideTransform.X = currentX;
            PreviewClipHost.Opacity = currentOpacity;
        }

        /// <summary>
        /// Slides the preview out and fades it, then collapses the layout. When it is neither open
        /// nor visible, it only resets the layout.
        /// </summary>
        private void CloseFilePreviewAnimated()
        {
            if (!_previewIsOpen && PreviewHost.Visibility != Visibility.Visible)
            {
                CollapsePreviewImmediately();
                return;
            }
            // Every close takes a new generation. The completion and release callbacks compare
            // against it, so a stale callback from an earlier close does nothing once a later open
            // or close has started.
            int generation = ++_previewAnimationGeneration;
            _previewIsOpen = false;
            _previewOperationName = $"close#{generation}";
            _previewOperationWatch = Stopwatch.StartNew();
            TracePreviewStage("animation_start");
            // The slide distance is the clip host's current width. Before layout has measured it
            // (under 1 pixel), the computed target width is used instead.
            var targetWidth = Math.Max(0, PreviewClipHost.ActualWidth);
            if (targetWidth < 1) targetWidth = GetPreviewTargetWidth();
            // Only widths of at least 300 are remembered, and GetPreviewTargetWidth reuses that
            // value as its baseline on the next open.
            if (PreviewCol.ActualWidth >= 300) _lastPreviewWidth = PreviewCol.ActualWidth;
            var currentX = PreviewSlideTransform.X;
            var currentOpacity = PreviewClipHost.Opacity;
            StopPreviewSlideAnimation();
            // Pinning the width and right-aligning keeps the content at full size while it slides,
            // instead of reflowing as the column shrinks.
            PreviewClipHost.Width = targetWidth;
            PreviewClipHost.HorizontalAlignment = HorizontalAlignment.Right;
            PreviewSlideTransform.X = currentX;
            PreviewClipHost.Opacity = currentOpacity;
            PreviewSplitter.Visibility = Visibility.Collapsed;
            // Already invisible, or already slid off to within one pixel: collapse now instead of
            // animating. With width 400, X = 399.5 takes this path.
            if (currentOpacity <= 0.01 || currentX >= targetWidth - 1)
            {
                CollapsePreviewImmediately();
                QueuePreviewResourceRelease(generation);
                return;
            }
            AnimatePreviewSlide(currentX, targetWidth, currentOpacity, 0, 220, generation, () =>
            {
                // Ignored if a newer animation has started or the preview was reopened while this
                // one ran.
                if (generation != _previewAnimationGeneration || _previewIsOpen) return;
                CollapsePreviewImmediately();
                TracePreviewStage("animation_complete");
                QueuePreviewResourceRelease(generation);
            });
        }

        /// <summary>
        /// Release runs at ContextIdle, after pending layout and input work. It re-checks the
        /// generation and open state because the preview can be reopened before the dispatcher gets
        /// to it.
        /// </summary>
        private void QueuePreviewResourceRelease(int generation)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (generation != _previewAnimationGeneration || _previewIsOpen) return;
                _previewControl?.ReleaseAfterClose();
                TracePreviewStage("resources_released");
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Space is the split grid width minus the sidebar, or the window width if that is not
        /// measured yet. The cap is space minus 320, clamped to 300..760. The baseline is the
        /// remembered width, or 46% of the space with a floor of 380, and the result is clamped to
        /// 300..cap. Example: space 1200 gives cap 760 and baseline 552, so the result is 552.
        /// </summary>
        private double GetPreviewTargetWidth()
        {
            var available = MainSplitGrid.ActualWidth - SidebarCol.ActualWidth;
            if (available < 1) available = ActualWidth;
            var maxWidth = Math.Max(300, Math.Min(760, available - 320));
            var baseline = _lastPreviewWidth >= 300 ? _lastPreviewWidth : Math.Max(380, available * 0.46);
            return Math.Max(300, Math.Min(baseline, maxWidth));
        }

        /// <summary>
        /// Loading waits for Background priority. It is skipped if the preview closed or a
        /// different path (compared case-insensitively) became visible first, so only the latest
        /// request loads.
        /// </summary>
        private void QueuePreviewLoad(string path)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!_previewIsOpen || !string.Equals(_appState.PreviewVisiblePath, path, StringComparison.OrdinalIgnoreCase))
                    return;
                TracePreviewStage("load_dispatched");
                _previewControl?.Load(path);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Restores the resting collapsed layout: animation values reset, the clip host back in
        /// column 4 with span 1 and z-index 0, widths set to auto (NaN), the host hidden, and both
        /// preview and splitter columns at zero width.
        /// </summary>
        private void CollapsePreviewImmediately()
        {
            StopPreviewSlideAnimation();
            PreviewSlideTransform.X = 0;
            PreviewClipHost.Opacity = 1;
            Grid.SetColumn(PreviewClipHost, 4);
            Grid.SetColumnSpan(PreviewClipHost, 1);
            Panel.SetZIndex(PreviewClipHost, 0);
            PreviewClipHost.Width = double.NaN;
            PreviewClipHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            PreviewHost.Width = double.NaN;
            PreviewHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            PreviewHost.Opacity = 1;
            PreviewHost.Visibility = Visibility.Collapsed;
            PreviewSplitter.Visibility = Visibility.Collapsed;
            PreviewSplitterCol.Width = new GridLength(0);
            PreviewCol.Width = new GridLength(0);
            PreviewCol.MinWidth = 0;
        }

        /// <summary>
        /// Blank ids and ids with no matching project are ignored, and the match is exact string
        /// equality.
        /// </summary>
        private void OpenProjectById(string containerId)
        {
            if (string.IsNullOrWhiteSpace(containerId)) return;
            var p = _container.Projects.FirstOrDefault(x => x.Id == containerId);
            if (p != null) OpenProject(p);
        }

        /// <summary>
        /// Same rule as OpenProjectById, against the expert list.
        /// </summary>
        private void OpenExpertById(string expertId)
        {
            if (string.IsNullOrWhiteSpace(expertId)) return;
            var ex = _expertService.Experts.FirstOrDefault(x => x.ExpertId == expertId);
            if (ex != null) OpenExpert(ex);
        }

        // ==================== 快捷键 ====================

        private async void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Requires Ctrl alone, so combinations such as Ctrl+Shift+N fail this equality and
            // pass through unhandled.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            if (e.Key == Key.N)
            {
                e.Handled = true;
                // Ctrl+N shows the Chat tab before the new conversation is created.
                SelectTab(NavTab.Chat);
                await _convService.CreateConversationAsync();
            }
            else if (e.Key == Key.F)
            {
                e.Handled = true;
                // The sidebar is expanded first. Focusing search is queued at Loaded priority so
                // it runs after the expanded layout is processed.
                if (_sidebarCollapsed || _railMode)
                {
                    ExpandCompactSidebar();
                    Dispatcher.BeginInvoke(new Action(() => _sidebar.FocusSearch()),
                        DispatcherPriority.Loaded);
                }
                else
                {
                    _sidebar.FocusSearch();
                }
            }
            else if (e.Key == Key.B)
            {
                e.Handled = true;
                ToggleSidebar();
            }
        }

        /// <summary>
        /// The settings shell is built once. Its host then gets either the web settings or the
        /// native preferences, chosen by _settingsUseNative, and Retry clears that flag and
        /// rebuilds.
        /// </summary>
        private SettingsPageControl ShowSettingsPage()
        {
            if (_settingsPage == null)
            {
                _settingsPage = new SettingsPageControl();
                _settingsPage.RetryRequested += (_, _) => { _settingsUseNative = false; ReloadSettingsPage(); };
            }
            var useWeb = !_settingsUseNative;
            if (useWeb)
            {
                // The adapter is created once and survives reloads. The web control is rebuilt
                // after every SuspendSettingsPage, because that method nulls it.
                _settingsAdapter ??= new SettingsHostAdapter(_config, _appState, _api, _oauthManager,
                    _updateService, _healthSnapshotService, _supportBundleService, _diagnosticUploadService,
                    _voiceService, _cliKeyService, Dispatcher, OnSwitchTeamAsync);
                if (_settingsWebControl == null)
                {
                    _settingsWebControl = CreateEmbeddedWebControl(EmbeddedWebSite.Settings, NavTab.Prefs);
                    _settingsWebControl.SettingsAdapter = _settingsAdapter;
                    // Send reads the field at call time, so once the control is torn down it
                    // completes without posting anything.
                    _settingsAdapter.Send = (type, payload) => _settingsWebControl?.PostSettingsAsync(type, payload) ?? Task.CompletedTask;
                    _settingsAdapter.CloseRequested = () => SelectTab(NavTab.Chat);
                    _settingsAdapter.UnderstandingRequested = () => OpenPersonaWeb(PersonaWebRoute.Understanding);
                    _settingsAdapter.AppsEditRequested = () => new ComputerUseAuthWindow(_appState) { Owner = this }.ShowDialog();
                    // A Ready signal from the page stops the handshake timer, so the native
                    // fallback never runs.
                    _settingsAdapter.Ready = () => _settingsHandshakeTimer?.Stop();
                    _settingsAdapter.StartHostInstance();
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                    _settingsHandshakeTimer = timer;
                    // Fires at most once. It falls back only if it is still the current timer, the
                    // web control exists, and the settings page is still the shown Prefs content;
                    // a timer from an earlier build, or after the user has left, does nothing.
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        if (_settingsHandshakeTimer != timer || _settingsWebControl == null ||
                            _activeTab != NavTab.Prefs || CenterHost.Content != _settingsPage) return;
                        _settingsUseNative = true;
                        ReloadSettingsPage();
                        _appState.ShowBubble("网页设置暂不可用，已切回旧设置；可在上方重新尝试网页设置。", BubbleType.Warning, 5000);
                    };
                    timer.Start();
                }
                _settingsPage.Host.Content = _settingsWebControl;
            }
            else
            {
                // The native preferences control is created lazily and reused on later switches.
                _prefsControl ??= new PreferencesControl(_appState, _api, _updateService, _config, _oauthManager,
                    _healthSnapshotService, _supportBundleService, _diagnosticUploadService,
                    _voiceService, _cliKeyService);
                _settingsPage.Host.Content = _prefsControl;
            }
            _settingsPage.SetMode(useWeb, allowEscape: true);
            return _settingsPage;
        }

        /// <summary>
        /// Rebuilds only while the settings page is the visible center content; otherwise the next
        /// ShowSettingsPage call picks up the new mode.
        /// </summary>
        private void ReloadSettingsPage()
        {
            if (_activeTab != NavTab.Prefs || CenterHost.Content != _settingsPage) return;
            SuspendSettingsPage();
            CenterHost.Content = ShowSettingsPage();
        }

        /// <summary>
        /// Nulling _settingsWebControl makes the next ShowSettingsPage build a fresh control and
        /// restart the handshake timer.
        /// </summary>
        private void SuspendSettingsPage()
        {
            _settingsHandshakeTimer?.Stop();
            _settingsAdapter?.Suspend();
            _cliKeyService?.DismissCreated();
            _settingsWebControl?.Teardown();
            if (_settingsPage != null) _settingsPage.Host.Content = null;
            _settingsWebControl = null;
        }

        private void BringSelfToFront()
        {
            // A minimized window must be restored first, otherwise Show and Activate leave it
            // minimized.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>
        /// Answers a web chat request with a JSON string. The "voice" action returns only {"text":
        /// transcript}, while every other action applies its side effect and then returns the
        /// assembled context with headers, capabilities and folder data.
        /// </summary>
        private async Task<string> GetWebChatContextAsync(string? sid, string action)
        {
            if (action == "voice")
            {
                // Cancels any earlier pending voice request, whose awaiting call then ends with
                // cancellation.
                _webChatVoiceCancel?.Invoke();
                var voice = new VoiceModeController(_voiceService, _appState);
                _webChatVoice = voice;
                // Continuations run asynchronously, so completing the source from a voice callback
                // does not run this method's continuation inline on that callback.
                var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                _webChatVoiceCancel = () => result.TrySetCanceled();
                voice.SendTranscript = text => result.TrySetResult(text);
                // Any error message that appears on the controller fails the request with that
                // message.
                PropertyChangedEventHandler onChange = (_, _) =>
                {
                    if (!string.IsNullOrEmpty(voice.ErrorMessage))
                        result.TrySetException(new InvalidOperationException(voice.ErrorMessage));
                };
                voice.PropertyChanged += onChange;
                try
                {
                    voice.StartRecording(true);
                    // Waits up to 115000 ms (Task.Delay takes milliseconds) for a transcript, an
                    // error or a cancel.
                    if (await Task.WhenAny(result.Task, Task.Delay(115000)) != result.Task)
                        throw new TimeoutException("语音识别超时，请重试");
                    // The task has already completed here, so awaiting it returns the text or
                    // rethrows the cancellation or error.
                    return JsonSerializer.Serialize(new Dictionary<string, string> { ["text"] = await result.Task });
                }
                finally
                {
                    // Cleanup always runs. The shared fields are cleared only if they still belong
                    // to this call, so a newer voice request keeps its handles.
                    voice.PropertyChanged -= onChange;
                    voice.CancelRecording();
                    if (_webChatVoice == voice) { _webChatVoice = null; _webChatVoiceCancel = null; }
                }
            }
            // voiceStop and voiceCancel do not return early; they still fall through and return
            // the normal context.
            if (action == "voiceStop") _webChatVoice?.StopRecordingAndSend();
            if (action == "voiceCancel") _webChatVoiceCancel?.Invoke();
            string? folder = null;
            if (action == "native")
            {
                _config.WebChatNativeFallback = true;
                SelectTab(NavTab.Chat);
            }
            else if (action == "folder")
            {
                // Cancelling the dialog throws, so the web page gets an error. The chosen folder
                // stays pending until an adoptFolder call attaches it to a session id.
                using var dlg = new WF.FolderBrowserDialog { Description = "选择工作目录", UseDescriptionForTitle = true };
                if (dlg.ShowDialog() != WF.DialogResult.OK) throw new InvalidOperationException("已取消选择工作目录");
                folder = dlg.SelectedPath;
                _webChatPendingFolder = folder;
            }
            else if (action == "browser")
            {
                if (string.IsNullOrEmpty(sid)) throw new InvalidOperationException("请先创建会话");
                AIAssistantClient.Services.BrowserBridgeService.Shared.Bind(sid, "网页会话");
            }
            // adoptFolder moves the pending folder into the per-session map and clears it, so it
            // is adopted at most once.
            if (action == "adoptFolder" && !string.IsNullOrEmpty(sid) && _webChatPendingFolder != null)
            { _webChatFolders[sid] = _webChatPendingFolder; _webChatPendingFolder = null; }
            // 网页手工开场找专家 = 用户进了会话；关页与原生会话列表同口径
            if (WebChatRoute.ShouldLeaveExperts(action, sid, _activeTab == NavTab.Experts, UseWebChat))
            {
                // The log shows at most the first 8 characters of the session id.
                AIAssistantClient.Services.Logger.Info("[WebChat] 网页专家页打开会话 sid=" + sid[..Math.Min(8, sid.Length)] + "，回聊天页");
                _webChatOnExperts = false;
                SelectTab(NavTab.Chat);
            }
            if (!string.IsNullOrEmpty(sid))
            {
                // TryGetValue leaves folder null when the session has no mapped folder. A known
                // conversation's working folder then takes precedence.
                _webChatFolders.TryGetValue(sid, out folder);
                var conv = _convService.FindConversation(sid);
                if (conv != null)
                {
                    folder = _convService.WorkingFolderFor(conv).Folder;
                    if (_chat.CurrentSessionId != sid) _convService.SwitchConversation(conv);
                }
                else if (_chat.CurrentSessionId != sid)
                {
                    // The session is unknown locally: it becomes current and the conversation list
                    // is reloaded.
                    _chat.CurrentSessionId = sid;
                    await _convService.LoadConversationsAsync();
                }
                // Set even when folder is null, which clears the working folder for this session.
                _appState.WorkingFolderPath = folder;
            }
            // 两条通道对称注入：鉴权头 + 浏览器会话头，外挂调得到发起会话的浏览器
            using var req = new HttpRequestMessage();
            AIAssistantClient.Services.WebSocketChatService.ApplyBrowserBridgeHeaders(req, sid);
            req.Headers.TryAddWithoutValidation("X-Client-OS", "windows");
            ClientIdentityHeaders.Apply(req, _config.DeviceId);
            var context = new Dictionary<string, object>
            {
                ["headers"] = req.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value)),
                ["client_caps"] = SidePanelProtocol.ClientCaps(new[] { "action_card", "param_panel", "cloud_pc_consent" }, sid),
            };
            if (!string.IsNullOrEmpty(folder))
            {
                context["folder_path"] = folder;
                // Folder context entries are merged into the dictionary and overwrite any keys
                // with the same name.
                foreach (var kv in await _chat.WebChatFolderContextAsync(folder)) context[kv.Key] = kv.Value;
            }
            // For "turn", the office editor state is appended to extra_context after a blank line,
            // or used alone when extra_context is empty.
            if (action == "turn" && !string.IsNullOrEmpty(sid))
            {
                // after every await: a turn captured earlier may not be the send now in flight
                var state = await OfficeEditorRegistry.ContextAsync(sid);
                if (_chat.CurrentSessionId != sid) throw new InvalidOperationException("会话已切换，请重新发送");
                if (!string.IsNullOrEmpty(state))
                {
                    var existing = context.TryGetValue("extra_context", out var e) ? e as string : null;
                    context["extra_context"] = string.IsNullOrEmpty(existing) ? state : existing + "\n\n" + state;
                }
            }
            var stable = ChatContextAssembler.BuildStableContext(folder);
            if (stable != null) context["stable_context"] = stable;
            return JsonSerializer.Serialize(context);
        }

        /// <summary>The design surface.</summary>
        private DesignWebControl CreateDesignWebControl()
            => CreateEmbeddedWebControl(EmbeddedWebSite.Design);

        /// <summary>
        /// Builds an embedded web control and subscribes its events to native handlers, mostly
        /// marshaled through Dispatcher.InvokeAsync. The home tab defaults to DesignWeb for the
        /// design site and Persona otherwise, and is passed along with notifications.
        /// </summary>
        private DesignWebControl CreateEmbeddedWebControl(EmbeddedWebSite site, NavTab? homeTab = null)
        {
            var home = homeTab ?? (site.IsDesign ? NavTab.DesignWeb : NavTab.Persona);
            var w = new DesignWebControl(_config, _api, _appState, site) { WhaleTasks = _whaleTasks, DocInbox = _docInbox };
            w.WebChatContextRequested += GetWebChatContextAsync;
            w.ChatFileOpenRequested += OpenWebChatFileAsync;
            // The skill handoff gets a snapshot of the host state, plus delegates that read and
            // clear the native chat draft.
            w.ChatSkillIntentRequested += (payload, declared) => _webChatSkills.Handle(payload, new WebChatSkillHandoff.HostState(
                CapabilityDeclared: declared,
                Authenticated: _appState.IsAuthenticated,
                CurrentSessionId: _chat.CurrentSessionId,
                ReadNativeDraft: () => _chatPanel.DraftText,
                ClearNativeDraft: _chatPanel.ClearDraftText));
            w.LoginRequested += reason =>
                Dispatcher.InvokeAsync(() => { BringSelfToFront(); OnDesignWebLoginRequested(reason); });
            w.NotifyRequested += (title, body) =>
                Dispatcher.InvokeAsync(() => OnDesignWebNotify(title, body, home));
            // Navigation failures are handled only for the design site.
            if (site.IsDesign) w.NavigationFailed += reason => Dispatcher.InvokeAsync(() => OnDesignWebNavFailed(reason));
            w.ChatOpenRequested += prefill => Dispatcher.InvokeAsync(() =>
            {
                BringSelfToFront();
                // With a prefill, it is ingested with no files as a URL-scheme source; otherwise
                // the Chat tab is simply shown.
                if (prefill != null) _ingestService.Ingest(prefill, Array.Empty<string>(), IngestSource.UrlScheme);
                else SelectTab(NavTab.Chat);
            });
            // Badge refreshes are fire-and-forget; their tasks are discarded.
            w.PersonaBadgeChanged += () => _ = _personaDelegate.RefreshBadgeAsync();
            w.AssetAttachRequested += req => Dispatcher.InvokeAsync(() => OnAssetAttachRequestedAsync(req));
            w.AssetNavRequested += target => Dispatcher.InvokeAsync(() => OnAssetNavRequested(target));
            w.FilePreviewRequested += req => Dispatcher.InvokeAsync(() => OnFilePreviewRequestedAsync(req));
            w.DocInboxBadgeChanged += () => _ = _docInbox.ReloadMentionsAsync();
            w.PersonaLocalFolderRequested += req =>
                Dispatcher.InvokeAsync(() => OnPersonaLocalFolderRequested(req));
            w.ChatAttachRequested += url => Dispatcher.InvokeAsync(() =>
            {
                BringSelfToFront();
                SelectTab(NavTab.Chat);
                _chatPanel.AttachRemoteImage(url);
            });
            return w;
        }

        /// <summary>
        /// One persona.changed push → the persona page, through the live handle;
        /// dropped when that page has not been created yet.
        /// </summary>
        private void ForwardPersonaChanged(PersonaChangedMessage m)
        {
            // Copying the field to a local keeps the null check and the post on the same instance.
            var web = _personaWebControl;
            if (web == null)
            {
                AIAssistantClient.Services.Logger.Info("[MainWindow] 分身网页还没建，persona.changed kind=" + m.Kind + " 丢弃（打开时网页会现拉）");
                return;
            }
            web.PostPersonaChangedAsync(m);
        }

        /// <summary>The same frame, one page over — and through the same live handle.</summary>
        private void ForwardTasksChanged(WhaleTasksChangedMessage m)
        {
            var web = _personaWebControl;
            if (web == null)
            {
                AIAssistantClient.Services.Logger.Info("[MainWindow] 分身网页还没建，tasks.changed event=" + m.Event + " 丢弃（打开时网页会现拉）");
                return;
            }
            web.PostTasksChangedAsync(m);
        }

        /// <summary>
        /// Goes to both the persona and projects pages, whichever exist, and is dropped only when
        /// neither has been created.
        /// </summary>
        private void ForwardTodoChanged(string payloadJson)
        {
            var persona = _personaWebControl;
            var projects = _projectsWebControl;
            if (persona == null && projects == null)
            {
                AIAssistantClient.Services.Logger.Info("[MainWindow] 项目站网页还没建，todo.changed 丢弃（打开时网页会现拉）");
                return;
            }
            persona?.PostTodoChangedAsync(payloadJson);
            projects?.PostTodoChangedAsync(payloadJson);
        }

        private void ForwardPersonaLocalFolderChanged(PersonaLocalFolderEvent e)
        {
            var persona = _personaWebControl;
            var projects = _projectsWebControl;
            if (persona == null && projects == null)
            {
                AIAssistantClient.Services.Logger.Info("[MainWindow] 项目站网页还没建，persona.localFolder.changed kind=" + e.Kind + " 丢弃（打开时网页会现拉）");
                return;
            }
            persona?.PostPersonaLocalFolderChangedAsync(e);
            projects?.PostPersonaLocalFolderChangedAsync(e);
        }

        /// <summary>
        /// 网页的「绑定本地文件夹」→ 原生处理。绑定在后台跑，进度与失败走推送，不抛回网页。
        /// </summary>
        private void OnPersonaLocalFolderRequested(PersonaLocalFolderRequest req)
        {
            // When signed out, replies with an error event for the binding and performs no action.
            if (!_appState.IsAuthenticated)
            {
                ForwardPersonaLocalFolderChanged(PersonaLocalFolderEvent.Error(
                    req.BindingId, "请先登录 SWork 客户端"));
                return;
            }
            switch (req.Action)
            {
                case PersonaLocalFolderAction.Pick:
                    var path = PickPersonaLocalFolder(out var failed);
                    // A null path with failed false means the user cancelled. With failed true,
                    // the picker has already pushed the error.
                    if (path == null)
                    {
                        if (!failed) ForwardPersonaLocalFolderChanged(PersonaLocalFolderEvent.Cancelled());
                        return;
                    }
                    // Binding runs in the background; progress and failures reach the page through
                    // pushed events.
                    _ = _personaFolders.BindAsync(path);
                    break;
                case PersonaLocalFolderAction.SyncNow:
                    // SyncNow and Unbind require a BindingId; reading .Value on a null id throws
                    // InvalidOperationException.
                    _ = _personaFolders.SyncNowAsync(req.BindingId!.Value);
                    break;
                case PersonaLocalFolderAction.Unbind:
                    _personaFolders.Unwatch(req.BindingId!.Value);
                    // Emitting status after unwatching lets the pages refresh their binding list.
                    _personaFolders.EmitStatus();
                    break;
                case PersonaLocalFolderAction.Status:
                    _personaFolders.EmitStatus();
                    break;
            }
        }

        /// <summary>
        /// 选文件夹框；打不开时把错误推给网页。
        /// </summary>
        private string? PickPersonaLocalFolder(out bool failed)
        {
            // The failed flag lets the caller tell an exception apart from a plain cancel.
            failed = false;
            try
            {
                BringSelfToFront();
                return Helpers.PersonaLocalFolderPicker.Pick(this);
            }
            catch (Exception ex)
            {
                AIAssistantClient.Services.Logger.Warn("[MainWindow] 选文件夹框打不开：" + ex.Message);
                failed = true;
                ForwardPersonaLocalFolderChanged(PersonaLocalFolderEvent.Error(
                    null, "打不开选文件夹的窗口：" + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Open the persona web at a path, unless its feature flag is off.
        /// </summary>
        private void OpenPersonaWeb(string path)
        {
            // Gated by the "tab_self_persona" flag. When it is off, a notice is shown and the tab
            // does not change.
            if (!_appState.FeatureConfig.IsEnabled("tab_self_persona"))
            {
                AIAssistantClient.Services.Logger.Warn("[MainWindow] 打开我的分身被门控挡下 path=" + path);
                MessageBox.Show(AIAssistantClient.Models.PersonaWebRoute.GatedNotice(path), "我的分身");
                return;
            }
            BringSelfToFront();
            SelectTab(NavTab.Persona);
            // The null-conditional skips path navigation when no persona control exists.
            _personaWebControl?.OpenPersonaPathAsync(path);
        }

        /// <summary>
        /// Open the 小鲸的活儿 page, optionally at one task's detail, unless its feature flag is off.
        /// </summary>
        private void OpenWhaleWeb(string? taskId)
        {
            if (!_appState.FeatureConfig.IsEnabled("tab_whale_tasks"))
            {
                AIAssistantClient.Services.Logger.Warn("[MainWindow] 打开小鲸被门控挡下 taskId=" + taskId);
                MessageBox.Show("「小鲸的活儿」在当前公司没有开通。", "小鲸");
                return;
            }
            BringSelfToFront();
            SelectTab(NavTab.Whale);
            // The whale tab reuses the persona web control and routes it to the task, or to its
            // default route when taskId is null. Tasks are refreshed only when signed in.
            _personaWebControl?.OpenPersonaPathAsync(AIAssistantClient.Models.PersonaWebRoute.ForWhaleTask(taskId));
            if (_appState.IsAuthenticated) _whaleTasks.Refresh();
        }

        /// <summary>
        /// Open the design page, optionally landed on a design.
        /// </summary>
        private void OpenDesignWeb(DesignNavTarget target)
        {
            // On first open, the control is created with its landing set, falling back to the
            // "home" route when the target is empty. Later opens with a target navigate instead.
            var first = _designWebControl == null;
            if (first)
            {
                _designWebControl = CreateDesignWebControl();
                _designWebControl.Landing = target.IsEmpty
                    ? new DesignNavTarget(null, null, null, null, null, "home") : target;
            }
            // cover BEFORE the tab shows — the user must never see the previous position
            var navigating = !first && !target.IsEmpty;
            if (navigating) _designWebControl!.ArmNavCover();
            SelectTab(NavTab.DesignWeb);
            _lastDesignWebNav = target;
            // Navigation starts after the tab is shown and is not awaited. _lastDesignWebNav
            // records every target, including empty ones.
            if (navigating) _ = _designWebControl!.NavigateToAsync(target);
        }
    }
}
