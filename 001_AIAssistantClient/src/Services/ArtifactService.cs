/*
 * Keeps the artifact list for one chat session, fetched from the native API and exposed through
 * Items with change notifications for data binding. SwitchSession clears the list and starts a
 * forced load for a new session, and RefreshAfterTurn forces a reload. Each LoadAsync cancels the
 * previous request through the shared token source and applies a 10-second timeout. It then parses
 * the JSON array with Parse and Str, and swaps in the new list only if the request was not
 * cancelled meanwhile.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;
using System.Text.Json;
using System.Windows;

namespace AIAssistantClient.Services
{
    public class ArtifactService : INotifyPropertyChanged
    {
        private readonly ServerlessAPIClient _api;
        private readonly HttpClient _http;
        private readonly ConfigManager _config;
        private bool _isLoading;
        /// <summary>
        /// Set only after a successful load, so a non-forced LoadAsync skips the fetch only when
        /// that session's results are already in memory.
        /// </summary>
        private string? _loadedSessionId;
        /// <summary>
        /// Token source of the newest request; a new load or a session switch cancels it, and
        /// LoadAsync compares against it to tell whether it is still current.
        /// </summary>
        private CancellationTokenSource? _cts;

        private List<ArtifactItem> _items = new();

        public ArtifactService(ServerlessAPIClient api, ConfigManager config)
        {
            _api = api;
            _config = config;
            _http = ApiHttp.Create(TimeSpan.FromSeconds(15), true);
        }

        public IReadOnlyList<ArtifactItem> Items => _items;

        public bool IsLoading
        {
            get => _isLoading;
            private set { _isLoading = value; OnPropertyChanged(); }
        }

        public void SwitchSession(string? sessionId)
        {
            // Reselecting the current session keeps its list; any switch empties the list and the
            // loaded id, so the old session's items never show under the new one.
            if (_loadedSessionId == sessionId) return;
            _cts?.Cancel();
            _cts = null;
            _items = new List<ArtifactItem>();
            _loadedSessionId = null;
            OnPropertyChanged(nameof(Items));
            // A null or empty id leaves the list empty and starts no load.
            if (!string.IsNullOrEmpty(sessionId))
                _ = LoadAsync(sessionId, force: true);
        }

        public void RefreshAfterTurn(string? sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            _ = LoadAsync(sessionId, force: true);
        }

        public async Task LoadAsync(string sessionId, bool force = false)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            // Skips only when the same session is loaded and non-empty, so an empty result is
            // fetched again on the next call.
            if (!force && _loadedSessionId == sessionId && _items.Count > 0) return;

            _cts?.Cancel();
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            _cts = cts;
            IsLoading = true;
            try
            {
                var url = $"{_config.ApiBaseUrl}/api/native/sessions/{Uri.EscapeDataString(sessionId)}/artifacts?limit=50";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // No-cache asks caches not to answer with a stored list, so a refresh after a turn
                // sees the new artifacts.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                _api.ApplyAuthHeaders(request);
                var response = await _http.SendAsync(request, cts.Token);
                if (!response.IsSuccessStatusCode) return;
                var json = await response.Content.ReadAsStringAsync(cts.Token);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return;

                var list = new List<ArtifactItem>();
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    var item = Parse(element);
                    if (item is not null) list.Add(item);
                }

                // Checked after parsing so a response that was superseded or timed out does not
                // overwrite newer results.
                if (cts.IsCancellationRequested) return;
                _items = list;
                _loadedSessionId = sessionId;
                // Raised through the WPF dispatcher so bound views update on the UI thread; with
                // no Application, no notification is sent.
                Application.Current?.Dispatcher.Invoke(() => OnPropertyChanged(nameof(Items)));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Warn($"[Artifact] 拉取失败 sid={sessionId}: {ex.Message}");
            }
            finally
            {
                // Only the call that still owns _cts clears the flag, so an older load cannot turn
                // it off while a newer one runs.
                if (_cts == cts) IsLoading = false;
            }
        }

        private static ArtifactItem? Parse(JsonElement d)
        {
            if (d.ValueKind != JsonValueKind.Object) return null;
            // An element needs an object shape, a numeric id and a non-empty url; anything else
            // returns null and LoadAsync skips it.
            if (!d.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number) return null;
            var url = Str(d, "url");
            if (url.Length == 0) return null;

            DateTime? createdAt = null;
            var createdRaw = Str(d, "created_at");
            // A timestamp without an offset is read as UTC and then converted to local time; a
            // missing or unparsable value leaves createdAt null.
            if (DateTime.TryParse(createdRaw, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var parsed))
                createdAt = parsed.ToLocalTime();

            // A missing or empty kind defaults to file.
            var kind = Str(d, "kind");
            return new ArtifactItem(
                idEl.GetInt32(),
                kind.Length == 0 ? "file" : kind,
                Str(d, "title"),
                url,
                Str(d, "source_tool"),
                createdAt);
        }

        /// <summary>
        /// A missing or non-string property becomes an empty string, which callers test by its
        /// length.
        /// </summary>
        private static string Str(JsonElement d, string key)
            => d.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? ""
                : "";

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
