/*
 * Backs an asset library view with the server's client asset endpoints. It keeps observable lists
 * of items, categories and folders, plus filter properties and paging counters that raise change
 * notifications. ReloadAsync starts the page, summary and folder requests together under a new
 * generation number, and each reply is dropped if the generation has moved on, so replies meant
 * for an earlier filter or tenant do not overwrite newer state. Folder writes and moves reload
 * everything, while item deletes patch local counts and then refresh the summary. Preview
 * downloads go into per-call temp subfolders, and subfolders older than a day are swept.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using AIAssistantClient.Models;
namespace AIAssistantClient.Services
{
    public class AssetLibraryService : INotifyPropertyChanged
    {

        /// <summary>
        /// Sent as size= on every list request; HasMore compares _page with the server's pages
        /// count, not with this constant.
        /// </summary>
        private const int PageSize = 60;

        private readonly ServerlessAPIClient _sls;
        private readonly ConfigManager _config;
        /// <summary>
        /// One client serves every request here, including the direct thumbnail, image and preview
        /// downloads, which do not go through AddHeaders and so carry no auth or tenant headers.
        /// </summary>
        private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(30), true);

        public ObservableCollection<AssetItem> Items { get; } = new ObservableCollection<AssetItem>();
        public ObservableCollection<AssetCategory> Categories { get; } = new ObservableCollection<AssetCategory>();
        public ObservableCollection<AssetFolder> Folders { get; } = new ObservableCollection<AssetFolder>();

        /// <summary>
        /// Filters are read only when a request is built, and their setters raise nothing. A change
        /// takes effect on the next ReloadAsync. Category feeds the list and folder requests, and
        /// SelectedFolder feeds the list and summary requests.
        /// </summary>
        public string SelectedCategory { get; set; } = "";
        public AssetFolderFilter SelectedFolder { get; set; } = AssetFolderFilter.All;
        public string Keyword { get; set; } = "";
        public string SortKey { get; set; } = "recent";
        /// <summary>
        /// One-based. LoadMoreAsync advances it before the request, and Finish moves it back when
        /// an appended page fails.
        /// </summary>
        private int _page = 1;

        /// <summary>
        /// Taken from the list response's total. SummaryTotal below comes from the summary
        /// endpoint, so the two can differ while filters change.
        /// </summary>
        private int _total; public int Total { get => _total; private set { _total = value; OnPropChanged(); } }
        private int _summaryTotal; public int SummaryTotal { get => _summaryTotal; private set { _summaryTotal = value; OnPropChanged(); } }
        private AssetUsage _usage; public AssetUsage Usage { get => _usage; private set { _usage = value; OnPropChanged(); } }
        private bool _loading; public bool Loading { get => _loading; private set { _loading = value; OnPropChanged(); } }
        private bool _hasMore; public bool HasMore { get => _hasMore; private set { _hasMore = value; OnPropChanged(); } }
        private string _errorMessage; public string ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnPropChanged(); } }
        private int _unfiledCount; public int UnfiledCount { get => _unfiledCount; private set { _unfiledCount = value; OnPropChanged(); } }
        /// <summary>
        /// ListChanged is raised by every Finish call, errors included, so listeners should read
        /// ErrorMessage rather than assume success.
        /// </summary>
        public event Action? ListChanged;
        public event Action? CategoriesChanged;
        public event Action? FoldersChanged;

        public AssetLibraryService(ServerlessAPIClient sls, ConfigManager config)
        {
            _sls = sls;
            _config = config;
        }

        /// <summary>
        /// Incremented by each reload and tenant reset. Every fetch captures it and stops touching
        /// state once it no longer matches. LoadMoreAsync reuses the current value, so a reload
        /// started during a load-more invalidates the appended page.
        /// </summary>
        private int _generation;

        private string BaseUrl => _config.ApiBaseUrl + "/client/assets";
        private string Tenant => _config.TenantCode ?? "";

        /// <summary>
        /// The token is read fresh for each request. The Authorization and tenant headers are left
        /// out when their values are empty, and each request gets its own request id.
        /// </summary>
        private void AddHeaders(HttpRequestMessage req)
        {
            var token = _sls.GetCurrentToken();
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("X-Client-OS", "windows");
            if (!string.IsNullOrEmpty(Tenant))
                req.Headers.TryAddWithoutValidation("User-Tenant-Code", Tenant);
            req.Headers.TryAddWithoutValidation("X-Request-Id", Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Bumps the generation before clearing so replies still in flight for the previous tenant
        /// are discarded. The collections are cleared directly here, not through the dispatcher as
        /// the fetch methods do.
        /// </summary>
        public async Task ResetForTenantSwitchAsync()
        {
            _generation++;
            Items.Clear();
            Categories.Clear();
            Folders.Clear();
            UnfiledCount = 0;
            SelectedFolder = AssetFolderFilter.All;
            Total = 0;
            SummaryTotal = 0;
            Usage = null;
            HasMore = false;
            ErrorMessage = null;
            _page = 1;
            await ReloadAsync();
        }

        /// <summary>
        /// Runs all three fetches at once and waits for every one of them. Loading is cleared only
        /// through Finish in the page fetch; the summary and folder fetches never touch it.
        /// </summary>
        public async Task ReloadAsync()
        {
            var gen = ++_generation;
            _page = 1;
            Loading = true;
            ErrorMessage = null;
            await Task.WhenAll(FetchPageAsync(false, gen), FetchSummaryAsync(gen), FetchFoldersAsync(gen));
        }

        /// <summary>
        /// The HasMore and Loading guard stops overlapping calls from advancing the page twice. For
        /// example, at page 2 of 5 it requests page 3, and if that fails Finish returns _page to 2.
        /// </summary>
        public async Task LoadMoreAsync()
        {
            if (!HasMore || Loading) return;
            Loading = true;
            _page++;
            await FetchPageAsync(append: true, _generation);
        }

        /// <summary>
        /// Builds the query in a fixed order. For page 1, sort "recent", category "image" and
        /// keyword " cat ", it sends
        /// current=1&amp;size=60&amp;sort=recent&amp;kind=image&amp;keyword=cat, with the keyword
        /// trimmed and each value escaped.
        /// </summary>
        private async Task FetchPageAsync(bool append, int gen)
        {
            List<AssetItem> parsed;
            var qs = new List<string>
            {
                $"current={_page}",
                $"size={PageSize}",
                "sort=" + Uri.EscapeDataString(SortKey),
            };
            if (!string.IsNullOrEmpty(SelectedCategory)) qs.Add("kind=" + Uri.EscapeDataString(SelectedCategory));
            var kw = (Keyword ?? "").Trim();
            if (kw.Length > 0) qs.Add("keyword=" + Uri.EscapeDataString(kw));
            // A null Query adds no folder filter at all.
            if (SelectedFolder.Query is { } q) qs.Add("folderId=" + Uri.EscapeDataString(q));

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "?" + string.Join("&", qs));
                AddHeaders(req);
                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                // The generation is checked after the body is read and before any state changes,
                // so a superseded reply leaves Loading and the lists alone.
                if (gen != _generation) return;

                if (!resp.IsSuccessStatusCode)
                {
                    // A 404 while a specific folder is selected resets the filter to All and
                    // starts a fresh reload from page 1. It does not report an error.
                    if (resp.StatusCode == HttpStatusCode.NotFound && SelectedFolder.FolderId != null)
                    {
                        SelectedFolder = AssetFolderFilter.All;
                        Finish(append, null);
                        await ReloadAsync();
                        return;
                    }
                    // Uses the server's "detail" string when present, otherwise a message with the
                    // status code.
                    Finish(append, Detail(json) ?? $"加载失败（HTTP {(int)resp.StatusCode}）");
                    return;
                }

                // Invalid JSON makes Parse throw, and that is reported through the catch below as
                // a network error.
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("records", out var records) ||
                    records.ValueKind != JsonValueKind.Array)
                {
                    Finish(append, "返回体不是预期结构");
                    return;
                }

                // Records that AssetItem.From rejects are skipped and counted. For example, 60
                // records with 2 rejected add 58 items and log a warning naming 2.
                parsed = new List<AssetItem>();
                int raw = 0;
                foreach (var el in records.EnumerateArray())
                {
                    raw++;
                    if (AssetItem.From(el) is { } item) parsed.Add(item);
                }
                if (parsed.Count != raw) Logger.Warn($"[AssetLibrary] 有 {raw - parsed.Count} 条记录解析失败");

                // Invoke blocks until the UI thread has applied the change, so Items is updated
                // before HasMore and ListChanged. A non-append fetch replaces the list, and an
                // append adds to the end.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!append) Items.Clear();
                    foreach (var it in parsed) Items.Add(it);
                });

                Total = data.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number
                    ? total.GetInt32() : 0;
                // When pages is missing it counts as 0, which makes HasMore false. At page 3 with
                // pages 3, HasMore is also false.
                int pages = data.TryGetProperty("pages", out var pg) && pg.ValueKind == JsonValueKind.Number
                    ? pg.GetInt32() : 0;
                HasMore = _page < pages;
                Finish(append, null);
            }
            catch (Exception ex)
            {
                // Exceptions from a superseded generation are swallowed without changing any
                // state.
                if (gen != _generation) return;
                Finish(append, "网络错误：" + ex.Message);
            }
        }

        /// <summary>
        /// The single exit point for page fetches. For an append that fails at page 4, _page goes
        /// back to 3, and Math.Max keeps it at 1 or above.
        /// </summary>
        private void Finish(bool append, string? error)
        {
            Loading = false;
            if (error != null)
            {
                ErrorMessage = error;
                if (append) _page = Math.Max(1, _page - 1);
                Logger.Warn("[AssetLibrary] 加载失败：" + error);
            }
            ListChanged?.Invoke();
        }

        /// <summary>
        /// Sends the keyword and folder but not the category, so the returned counts cover every
        /// kind. Failures are only logged, and Usage and Categories keep their previous values.
        /// </summary>
        private async Task FetchSummaryAsync(int gen)
        {
            var qs = new List<string>();
            var kw = (Keyword ?? "").Trim();
            if (kw.Length > 0) qs.Add("keyword=" + Uri.EscapeDataString(kw));
            if (SelectedFolder.Query is { } q) qs.Add("folderId=" + Uri.EscapeDataString(q));
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    BaseUrl + "/summary" + (qs.Count > 0 ? "?" + string.Join("&", qs) : ""));
                AddHeaders(req);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode || gen != _generation) return;
                var json = await resp.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var data)) return;

                // Usage is replaced before the category list is checked, so it updates even when
                // the list turns out empty.
                Usage = AssetUsage.From(data);

                var list = new List<AssetCategory>();
                // The server's categories array, with its own order, is preferred. When only a
                // counts object arrives, a fixed key order is used and any missing key counts as
                // 0.
                if (data.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in cats.EnumerateArray())
                        if (AssetCategory.From(el) is { } c) list.Add(c);
                }
                else if (data.TryGetProperty("counts", out var counts) && counts.ValueKind == JsonValueKind.Object)
                {
                    Logger.Warn("[AssetLibrary] 服务端没下发 categories，左栏顺序退回端内默认");
                    foreach (var key in new[] { "doc", "ppt", "report", "image", "video", "music", "audio", "canvas", "clip", "file" })
                    {
                        list.Add(new AssetCategory
                        {
                            Key = key,
                            Label = AssetKinds.Label(key),
                            Count = counts.TryGetProperty(key, out var n) && n.ValueKind == JsonValueKind.Number
                                ? n.GetInt32() : 0,
                        });
                    }
                }
                // An empty result leaves Categories and SummaryTotal as they were.
                if (list.Count == 0) return;

                // Without a total field, the category counts are summed. For example, doc 3, image
                // 5 and other keys missing give 8.
                SummaryTotal = data.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number
                    ? t.GetInt32() : list.Sum(c => c.Count);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Categories.Clear();
                    foreach (var c in list) Categories.Add(c);
                });
                CategoriesChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Warn("[AssetLibrary] 左栏计数拉取失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Filters by kind and keyword but not by the selected folder. Any error or unexpected
        /// shape keeps the previous Folders, and a stale generation returns without logging.
        /// </summary>
        private async Task FetchFoldersAsync(int gen)
        {
            var qs = new List<string>();
            var kw = (Keyword ?? "").Trim();
            if (SelectedCategory is { Length: > 0 } kind) qs.Add("kind=" + Uri.EscapeDataString(kind));
            if (kw.Length > 0) qs.Add("keyword=" + Uri.EscapeDataString(kw));
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    BaseUrl + "/folders" + (qs.Count > 0 ? "?" + string.Join("&", qs) : ""));
                AddHeaders(req);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode || gen != _generation)
                {
                    if (gen == _generation) Logger.Warn($"[AssetLibrary] 文件夹列表没拿到（保留上一次那份）HTTP {(int)resp.StatusCode}");
                    return;
                }
                var json = await resp.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("folders", out var arr) || arr.ValueKind != JsonValueKind.Array)
                {
                    Logger.Warn("[AssetLibrary] 文件夹返回体不是预期结构（保留上一次那份）");
                    return;
                }
                var list = new List<AssetFolder>();
                foreach (var el in arr.EnumerateArray())
                    if (AssetFolder.From(el) is { } f) list.Add(f);

                // A missing unfiledCount becomes 0. It is set before Folders is replaced.
                UnfiledCount = data.TryGetProperty("unfiledCount", out var u) && u.ValueKind == JsonValueKind.Number
                    ? u.GetInt32() : 0;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Folders.Clear();
                    foreach (var f in list) Folders.Add(f);
                });
                FoldersChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Warn("[AssetLibrary] 文件夹列表拉取失败：" + ex.Message);
            }
        }

        /// <summary>
        /// The body is {"name": name}. okText is returned unless the server's reply carries a msg
        /// string.
        /// </summary>
        public async Task<(bool ok, string msg)> CreateFolderAsync(string name)
            => await FolderWriteAsync(BaseUrl + "/folders", HttpMethod.Post,
                new Dictionary<string, object?> { ["name"] = name }, "已创建「" + name + "」");

        public async Task<(bool ok, string msg)> RenameFolderAsync(string id, string name)
            => await FolderWriteAsync(BaseUrl + "/folders/" + Uri.EscapeDataString(id), HttpMethod.Patch,
                new Dictionary<string, object?> { ["name"] = name }, "已重命名");

        /// <summary>
        /// The selection is reset only after a successful delete of the folder that is currently
        /// selected.
        /// </summary>
        public async Task<(bool ok, string msg)> DeleteFolderAsync(string id)
        {
            var r = await FolderWriteAsync(BaseUrl + "/folders/" + Uri.EscapeDataString(id), HttpMethod.Delete, null, "文件夹已删除");
            if (r.ok && SelectedFolder.FolderId == id) SelectedFolder = AssetFolderFilter.All;
            return r;
        }

        /// <summary>
        /// An empty selection fails at once without a request. Otherwise the body lists kind and
        /// refId pairs, and a null folderId is serialized as JSON null, which takes the items out
        /// of their folder.
        /// </summary>
        public Task<(bool ok, string msg)> MoveAsync(IReadOnlyList<AssetItem> items, string? folderId)
        {
            if (items.Count == 0) return Task.FromResult<(bool, string)>((false, "没有选中任何内容"));
            var body = new Dictionary<string, object?>
            {
                ["items"] = items.Select(i => new Dictionary<string, string>
                {
                    ["kind"] = i.Kind,
                    ["refId"] = i.RefId,
                }).ToList(),
                ["folderId"] = folderId,
            };
            return FolderWriteAsync(BaseUrl + "/move", HttpMethod.Post, body,
                folderId == null ? "已移出文件夹" : "已移动");
        }

        /// <summary>
        /// Shared path for folder and move writes. On success it prefers the reply's top-level msg,
        /// then runs a full ReloadAsync before returning, so callers see refreshed lists. A success
        /// body that is not JSON makes Parse throw and is returned as a failure.
        /// </summary>
        private async Task<(bool ok, string msg)> FolderWriteAsync(
            string url, HttpMethod method, Dictionary<string, object?>? body, string okText)
        {
            try
            {
                using var req = new HttpRequestMessage(method, url);
                AddHeaders(req);
                if (body != null)
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    var msg = Detail(json) ?? $"操作失败（HTTP {(int)resp.StatusCode}）";
                    Logger.Warn($"[AssetLibrary] 文件夹操作被拒 {method} code={(int)resp.StatusCode} msg={msg}");
                    return (false, msg);
                }
                var okMsg = okText;
                using (var doc = JsonDocument.Parse(json))
                    if (doc.RootElement.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String)
                        okMsg = m.GetString() ?? okText;
                await ReloadAsync();
                return (true, okMsg);
            }
            catch (Exception ex)
            {
                return (false, "操作失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Avoids a full reload. Matching items are removed locally, Total and SummaryTotal each
        /// drop by one clamped at 0, and the count of the category whose Key equals item.Category
        /// drops by one. A background summary fetch then brings the counts back in line with the
        /// server.
        /// </summary>
        public async Task<(bool ok, string msg)> DeleteAsync(AssetItem item)
        {
            var url = $"{BaseUrl}/{Uri.EscapeDataString(item.Kind)}/{Uri.EscapeDataString(item.RefId)}";
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete, url);
                AddHeaders(req);
                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return (false, Detail(json) ?? $"删除失败（HTTP {(int)resp.StatusCode}）");
                var msg = "已删除";
                using (var doc = JsonDocument.Parse(json))
                    if (doc.RootElement.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String)
                        msg = m.GetString() ?? msg;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The loop runs backwards so RemoveAt does not shift items that are still to
                    // be checked.
                    for (int i = Items.Count - 1; i >= 0; i--)
                        if (Items[i].Kind == item.Kind && Items[i].RefId == item.RefId) Items.RemoveAt(i);
                    Total = Math.Max(0, Total - 1);
                    SummaryTotal = Math.Max(0, SummaryTotal - 1);
                    foreach (var c in Categories)
                        if (c.Key == item.Category) c.Count = Math.Max(0, c.Count - 1);
                });
                CategoriesChanged?.Invoke();
                ListChanged?.Invoke();
                // The task is not awaited; it runs under the current generation and logs its own
                // failures.
                _ = FetchSummaryAsync(_generation);
                return (true, msg);
            }
            catch (Exception ex)
            {
                return (false, "删除失败：" + ex.Message);
            }
        }

        public static string? CannotOpenReason(AssetItem item) => AssetOpenPolicy.CannotOpenReason(item.Kind, item.OutputUrl);

        /// <summary>
        /// 200 × 1024 × 1024 = 209,715,200 bytes. It is checked only against a reported
        /// Content-Length, so a response without one is not limited.
        /// </summary>
        public const long PreviewMaxBytes = 200L * 1024 * 1024;
        /// <summary>
        /// Kinds that don't show as images get empty bytes and an octet-stream type. For image
        /// kinds, ThumbUrl is preferred over OutputUrl, the type is always reported as image/png,
        /// and failures return an empty array rather than throwing.
        /// </summary>
        public async Task<(byte[] bytes, string mime)> FetchChipThumbAsync(AssetItem item)
        {
            if (!AssetKinds.ShowsAsImage(item.Kind, item.ThumbUrl))
                return (Array.Empty<byte>(), "application/octet-stream");
            var u = !string.IsNullOrEmpty(item.ThumbUrl) ? item.ThumbUrl : item.OutputUrl;
            if (string.IsNullOrEmpty(u)) return (Array.Empty<byte>(), "image/png");
            try
            {
                return (await _http.GetByteArrayAsync(u), "image/png");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[AssetLibrary] 缩略图取不到（不影响引用）refId={item.RefId} err={ex.Message}");
                return (Array.Empty<byte>(), "image/png");
            }
        }

        /// <summary>
        /// Reports failure through the returned error text instead of throwing, with empty bytes.
        /// </summary>
        public async Task<(byte[] bytes, string? error)> FetchFullImageAsync(string url)
        {
            try
            {
                var bytes = await _http.GetByteArrayAsync(url);
                return (bytes, null);
            }
            catch (Exception ex)
            {
                Logger.Warn("[AssetLibrary] 原图取不到 url=" + url + " err=" + ex.Message);
                return (Array.Empty<byte>(), ex.Message);
            }
        }

        /// <summary>
        /// ResponseHeadersRead lets the size be checked before the body is read. Each download gets
        /// a fresh subfolder named with 12 hex characters, so equal file names don't collide.
        /// CreateNew throws if the path already exists, and the sweep runs only after a successful
        /// copy.
        /// </summary>
        public async Task<Models.PreviewDownload> DownloadForPreviewAsync(Models.AssetItem item, string url)
        {
            try
            {
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                    return Models.PreviewDownload.Failed($"取不到文件（HTTP {(int)resp.StatusCode}）");

                var reported = resp.Content.Headers.ContentLength;
                if (reported is > PreviewMaxBytes)
                    return Models.PreviewDownload.TooBigFor(reported.Value);

                var dir = Path.Combine(Path.GetTempPath(), "SyneRen-preview",
                                       Guid.NewGuid().ToString("N")[..12]);
                Directory.CreateDirectory(dir);

                var path = Path.Combine(dir, PreviewFileName(item, url));
                await using (var src = await resp.Content.ReadAsStreamAsync())
                await using (var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await src.CopyToAsync(dst);

                SweepOldPreviewDirs();
                return Models.PreviewDownload.Ok(path);
            }
            catch (Exception ex)
            {
                Logger.Warn("[AssetLibrary] 预览下载失败 refId=" + item.RefId + " err=" + ex.Message);
                return Models.PreviewDownload.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Uses the title if it has an extension, else the URL's last segment if it contains a dot,
        /// else the title. For example, title "Report" with a URL ending in q3%20plan.pdf gives "q3
        /// plan.pdf". A URL that can't be parsed leaves fromUrl empty.
        /// </summary>
        internal static string PreviewFileName(Models.AssetItem item, string url)
        {
            string fromUrl = "";
            try { fromUrl = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)); }
            catch {}

            var title = item.DisplayTitle;
            var baseName = !string.IsNullOrWhiteSpace(title) && Path.HasExtension(title) ? title
                          : !string.IsNullOrWhiteSpace(fromUrl) && fromUrl.Contains('.') ? fromUrl
                          : title;

            // Invalid characters become '_'. An empty result falls back to a fixed name, and the
            // stem is cut to 80 characters while the extension is kept.
            foreach (var bad in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(bad, '_');
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "syneren-asset";

            var ext = Path.GetExtension(baseName);
            var stem = Path.GetFileNameWithoutExtension(baseName);
            if (stem.Length > 80) stem = stem[..80];
            return stem + ext;
        }

        /// <summary>
        /// Deletes preview subfolders last written more than a day ago. Errors on single folders,
        /// such as files still open, are ignored, and the folder just created is too new to be
        /// removed.
        /// </summary>
        private static void SweepOldPreviewDirs()
        {
            try
            {
                var root = Path.Combine(Path.GetTempPath(), "SyneRen-preview");
                if (!Directory.Exists(root)) return;
                foreach (var d in Directory.GetDirectories(root))
                {
                    try
                    {
                        if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-1))
                            Directory.Delete(d, true);
                    }
                    catch {}
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[AssetLibrary] 预览临时目录清理失败（不影响预览）err=" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the top-level "detail" string, or null when the text isn't JSON, lacks the
        /// field, or the field isn't a string.
        /// </summary>
        private static string? Detail(string json)
        {
            try
            {
                using var d = JsonDocument.Parse(json);
                if (d.RootElement.TryGetProperty("detail", out var det) &&
                    det.ValueKind == JsonValueKind.String) return det.GetString();
            }
            catch { }
            return null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName makes each property setter raise its own property's name.
        /// </summary>
        private void OnPropChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
