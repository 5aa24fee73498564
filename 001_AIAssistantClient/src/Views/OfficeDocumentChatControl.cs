/*
 * Hosts a web chat tied to one document inside a content control, and routes the web view's
 * context and file-open requests back to the editor it was built for. A generation counter and the
 * closed and switching flags let async work notice that the chat was reset or torn down while it
 * waited; when that happens the work throws an IOException instead of returning stale data.
 * Context requests run one at a time through a one-slot semaphore. Session ids dropped by
 * NewChatAsync are kept in a retired set, so late requests for them are rejected. Teardown
 * detaches the handlers and releases the web view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    internal sealed class OfficeDocumentChatControl : ContentControl
    {
        private readonly OfficeFileEditorControl _editor;
        private readonly DesignWebControl _web;
        /// <summary>
        /// NewChatAsync and Teardown increase this counter. Callers capture it before awaiting and
        /// compare it afterwards, so any reset in between invalidates their result.
        /// </summary>
        private int _generation;
        private bool _closed;
        private bool _switching;
        /// <summary>
        /// Holds the session ids replaced by NewChatAsync, compared ordinally. Nothing removes
        /// entries, so the set only grows for the control's lifetime.
        /// </summary>
        private readonly HashSet<string> _retired = new(StringComparer.Ordinal);
        /// <summary>
        /// Lets only one BuildContextAsync run at a time, so two requests cannot both remember and
        /// assign a conversation id at once.
        /// </summary>
        private readonly SemaphoreSlim _requests = new(1, 1);

        internal OfficeDocumentChatControl(OfficeFileEditorControl editor,
            Action<DesignWebControl>? prepare = null)
        {
            _editor = editor;
            var cfg = OfficeEditorRegistry.Config
                ?? throw new IOException("文档会话尚未就绪");
            var app = OfficeEditorRegistry.AppState
                ?? throw new IOException("客户端会话尚未就绪");
            _web = new DesignWebControl(cfg,
                new ServerlessAPIClient(cfg, new CredentialManager()), app,
                EmbeddedWebSite.DocumentChat(
                    WebChatRoute.Path(editor.DocumentConversationId)));
            _web.WebChatContextRequested += ContextAsync;
            _web.ChatFileOpenRequested += OpenFileAsync;
            // prepare runs after both handlers are attached and before the web view becomes
            // Content.
            prepare?.Invoke(_web);
            Content = _web;
            _editor.DocumentChatHostActive = true;
        }

        private Task OpenFileAsync(string sessionId, AssetFilePreviewRequest request)
        {
            // Captured now so the check that the owning window runs later can detect a reset that
            // happened in the meantime.
            var generation = _generation;
            var owner = Window.GetWindow(this) as FilePreviewWindow
                ?? throw new IOException("文档窗口已关闭");
            return owner.OpenDocumentChatFileAsync(this, request, () =>
            {
                if (_closed || _switching || generation != _generation
                    || _editor.IsClosed || !_editor.IsCurrentIdentity
                    || _editor.DocumentConversationId != sessionId
                    || _retired.Contains(sessionId)
                    || !ReferenceEquals(Window.GetWindow(this), owner))
                {
                    throw new IOException("文档或对话已变化，请重新打开附件");
                }
            });
        }

        internal async Task NewChatAsync()
        {
            if (_closed || _editor.IsClosed || !_editor.IsCurrentIdentity)
                throw new IOException("文档或账号已变化");
            // A second call made while a switch is in progress returns at once instead of starting
            // another reset.
            if (_switching)
                return;
            _switching = true;
            // Increased before the await, so context and file requests that captured the old
            // generation fail their checks.
            _generation++;
            try
            {
                await _web.NewDocumentChatAsync();
                // Checked again after the await because the editor may have closed or changed
                // identity meanwhile; if so, the old id is not retired.
                if (_closed || _editor.IsClosed || !_editor.IsCurrentIdentity)
                    throw new IOException("文档或账号已变化");
                var oldSessionId = _editor.DocumentConversationId;
                if (oldSessionId != null)
                    _retired.Add(oldSessionId);
                // Clearing the id lets the next context or turn request adopt the new session id
                // that the web view sends.
                _editor.DocumentConversationId = null;
                _editor.References.Clear();
            }
            finally
            {
                _switching = false;
            }
        }

        internal async Task<string> ContextAsync(string sessionId, string action)
        {
            // Captured before waiting on the semaphore, so a request that queued across a reset
            // fails instead of using the new conversation.
            var generation = _generation;
            await _requests.WaitAsync();
            try
            {
                return await BuildContextAsync(sessionId, action, generation);
            }
            finally
            {
                _requests.Release();
            }
        }

        private async Task<string> BuildContextAsync(string sessionId, string action, int generation)
        {
            void EnsureCurrent()
            {
                if (_closed || _switching || _editor.IsClosed || !_editor.IsCurrentIdentity || generation != _generation)
                    throw new IOException("文档或对话已变化，请稍后在当前文档对话中发送");
            }

            EnsureCurrent();
            if (action != "context" && action != "turn")
                throw new IOException("文档对话不提供此主窗口操作");

            if (!string.IsNullOrEmpty(sessionId))
            {
                if (_retired.Contains(sessionId))
                    throw new IOException("此会话已切换，请在当前文档对话中重新发送");
                if (action == "turn" && _editor.DocumentConversationId != null
                    && _editor.DocumentConversationId != sessionId)
                    throw new IOException("文档对话已切换，请重新选择当前会话");
                // A context request may bind a new session id; a turn binds one only when the
                // editor has none. For example, editor id null plus a turn for "s2" assigns "s2",
                // while editor id "s1" plus a turn for "s2" has already thrown above.
                if (action == "context" || _editor.DocumentConversationId == null)
                {
                    if (_editor.DocumentConversationId != sessionId)
                    {
                        // The id is saved for the file path before it is assigned, and the guard
                        // runs again because the await may span a reset.
                        await OfficeEditorRegistry.RememberChatAsync(
                            _editor.FilePath, sessionId);
                        EnsureCurrent();
                        _editor.DocumentConversationId = sessionId;
                    }
                }
            }
            // This request is never sent; it only gathers identity headers so they can be copied
            // into a plain dictionary.
            using var request = new HttpRequestMessage();
            request.Headers.TryAddWithoutValidation("X-Client-OS", "windows");
            ClientIdentityHeaders.Apply(request, OfficeEditorRegistry.Config?.DeviceId);
            var headers = new Dictionary<string, string>();
            foreach (var h in request.Headers)
                headers[h.Key] = string.Join(",", h.Value);
            var context = new Dictionary<string, object?>
            {
                ["headers"] = headers,
                ["client_caps"] = SidePanelProtocol.ClientCaps(Array.Empty<string>(), sessionId),
            };
            if (action == "turn")
            {
                if (string.IsNullOrEmpty(sessionId))
                    throw new IOException("请先建立文档对话");
                // This callback lets context building stop early if the chat is closed, reset or
                // moved to another session.
                var ctx = await OfficeEditorRegistry.ContextForEditorAsync(
                    _editor, sessionId, () => !_closed && generation == _generation
                        && _editor.DocumentConversationId == sessionId, true);
                EnsureCurrent();
                if (_editor.DocumentConversationId != sessionId)
                    throw new IOException("文档对话已切换");
                if (string.IsNullOrEmpty(ctx))
                    throw new IOException("当前文档尚未就绪，请稍后重试");
                context["extra_context"] = ctx;
            }
            // A context action returns only headers and capabilities; a turn action also includes
            // extra_context.
            return JsonSerializer.Serialize(context);
        }

        internal void Teardown()
        {
            if (_closed)
                return;
            _closed = true;
            // Invalidates every captured generation, so pending requests and file opens fail their
            // checks.
            _generation++;
            _editor.DocumentChatHostActive = false;
            _web.ChatFileOpenRequested -= OpenFileAsync;
            _web.WebChatContextRequested -= ContextAsync;
            _web.Teardown();
            Content = null;
        }
    }
}
