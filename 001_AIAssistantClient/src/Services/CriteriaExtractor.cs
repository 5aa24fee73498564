/*
 * Extracts review criteria from a project folder's documents and stores them. Run chains the
 * stages: CriteriaCandidates ranks the scanned files, the list is narrowed to the changed paths if
 * asked, Fit loads the text through the injected LoadText, PostExtract sends it through the
 * injected Post, and ProjectCriteriaStore.Merge stores what comes back. Each stage writes its
 * counts into one Report. The first stage that fails sets Failure and Error and returns early, so
 * the counts of later stages stay zero. ParseReply turns the HTTP outcome into either an error
 * kind or a Payload, and it checks every returned item locally before the item can reach the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Services;

/// <summary>
/// 从项目文件夹的文档自动提炼判据（输入 = 文档，对象 = 这个项目）。
///
/// 三条原则：
/// 1. 先筛出可能带判据的文档，不是无差别读；读不了的格式报上来、别静默。
/// 2. 扫描里亲手打过 ✕ 的 = "不要这条"，提炼轮不碰，并接受报告「这个文件里有 N 条被你否决过，没有再加回来」。
/// 3. 服务端返回的候选在本地复核后才入库。
/// </summary>
public static class CriteriaExtractor
{
    public const string ExtractPath = "/api/native/criteria/extract";
    /// <summary>
    /// An empty base leaves only the path. PostExtract then reports that as BadUrl.
    /// </summary>
    public static string ExtractUrl(string apiBaseUrl) => apiBaseUrl + ExtractPath;

    /// <summary>
    /// 执行本地提炼并入库。HTTP 在 <paramref name="deps"/> 的 Post 里做，这里负责扫描/读取/对照/合并三段，
    /// 全段可单测（数据注入）。
    /// </summary>
    /// <param name="only">
    /// 非 null 时只保留这些相对路径参与提炼（增量触发的范围收窄）。null = 不收窄。
    /// 合并仍是全量去重，所以范围外的旧文档不会因为本次没参与就被误删。
    /// </param>
    public static Report Run(string folder, ISet<string>? only, Deps deps)
    {
        var report = new Report();
        var ranked = CriteriaCandidates.Rank(CriteriaCandidates.ScanFolder(folder));
        // Narrowing happens after ranking. UnsupportedFiles and OverflowFiles therefore still
        // describe the whole folder, not just the changed files.
        if (only != null) ranked.Picked.RemoveAll(f => !only.Contains(f.RelPath));
        report.UnsupportedFiles = ranked.Unsupported;
        report.OverflowFiles = ranked.Overflow;

        // Fit pulls each picked file's text through deps.LoadText. It sorts the results into
        // usable Docs, empty ones, ones dropped for the total budget, and truncated ones.
        var fitted = CriteriaCandidates.Fit(ranked.Picked, rel => deps.LoadText(folder, rel));
        report.EmptyDocs = fitted.Empty;
        report.DroppedByBudget = fitted.DroppedByBudget;
        report.TruncatedDocs = fitted.Truncated;
        report.ScannedDocs = fitted.Docs.Count;

        // Nothing to send means no request is made. The two messages tell "nothing picked" apart
        // from "picked, but nothing survived Fit".
        if (fitted.Docs.Count == 0)
        {
            // Picked can be empty because `only` removed every ranked file, which is why the
            // message depends on `only`.
            if (ranked.Picked.Count == 0)
            {
                report.Failure = FailureKind.NoCandidates;
                report.Error = only == null ? "这个文件夹里没有能读的文档（支持 md/txt/csv/docx/pptx/pdf）" : "这次变动的文件里没有能读的文档";
            }
            else
            {
                report.Failure = FailureKind.NoText;
                report.Error = "选中的文档都取不出正文";
            }
            return report;
        }

        // PostExtract returns either an Error or ParseReply's result. ParseReply returns either an
        // Error or a Payload, so the `!` below is reached only with a Payload.
        var posted = PostExtract(fitted.Docs, deps);
        if (posted.Error != null)
        {
            report.Failure = posted.Error.Kind;
            report.HttpStatus = posted.Error.HttpStatus;
            report.Error = posted.Error.Text;
            return report;
        }
        var payload = posted.Payload!;
        report.HttpStatus = posted.HttpStatus;
        report.DroppedUnverified = payload.DroppedUnverified;
        report.DroppedMalformed = payload.DroppedMalformed;
        report.ReturnedCount = payload.ReturnedCount;
        report.DroppedClientSide = payload.DroppedClientSide;

        // Every checked entry goes to Merge. Merge decides which entries are duplicates or were
        // rejected before, and it does so across the whole store, not just this run's documents.
        var merged = ProjectCriteriaStore.Merge(folder, payload.Entries);
        report.Added = merged.Added;
        report.SkippedRejected = merged.SkippedRejected;
        report.SkippedDuplicate = merged.SkippedDuplicate;

        if (merged.Error != null)
        {
            // 提炼本身成功了，但没落盘——算失败绝不能让用户以为已经生效，下一次审查拿不到这些判据。
            report.Failure = FailureKind.MergeFailed;
            report.Error = "写入 criteria.md 失败：" + merged.Error;
        }
        return report;
    }

    // ---- 本地可单测的段 ----

    internal static readonly JsonSerializerOptions RequestJson = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // 中文别写成 \uXXXX 喂模型
    };

    /// <summary>三状态，调用方必须区分——"服务端说读不到正文"和"连不上服务器"要给出不同的话。</summary>
    public sealed class HttpOutcome
    {
        /// <summary>
        /// When Completed is false, Status and Body are left at their defaults and only
        /// TransportError is meaningful.
        /// </summary>
        public bool Completed;           // false = 没拿到 HTTP 回应
        public string? TransportError;   // Completed=false 时的原因
        public int Status;
        public string? Body;

        public static HttpOutcome Failed(string reason) => new HttpOutcome { Completed = false, TransportError = reason };
        public static HttpOutcome Ok(int status, string? body) => new HttpOutcome { Completed = true, Status = status, Body = body };
    }

    /// <summary>extract 端点的请求体。字段名按接口契约。</summary>
    public sealed class ExtractRequest
    {
        [JsonPropertyName("documents")] public List<RequestDoc> Documents { get; set; } = new();
        [JsonPropertyName("owner_name")] public string OwnerName { get; set; } = "";
    }

    public sealed class RequestDoc
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
    }

    /// <summary>
    /// 把文档列表序列化成请求体。
    /// </summary>
    public static string BuildRequestBody(IEnumerable<CriteriaCandidates.Doc> docs, string? ownerName)
    {
        // A null owner becomes "", so owner_name is always a JSON string. The document order is
        // kept as Fit returned it.
        var req = new ExtractRequest { OwnerName = ownerName ?? "" };
        foreach (var d in docs) req.Documents.Add(new RequestDoc { Path = d.Path, Text = d.Text });
        return JsonSerializer.Serialize(req, RequestJson);
    }

    private static PostResult PostExtract(List<CriteriaCandidates.Doc> docs, Deps deps)
    {
        string url = ExtractUrl(deps.ApiBaseUrl);
        // The URL must parse as an absolute URI with the http or https scheme. Anything else ends
        // as BadUrl before Post is called.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new PostResult { Error = new ExtractError { Kind = FailureKind.BadUrl, Text = "服务地址无效" } };
        return ParseReply(deps.Post(url, BuildRequestBody(docs, deps.OwnerName)));
    }

    /// <summary>
    /// 三种失败必须一眼区分，不能统一成"读取失败"（用户据此会去重装控件，但网断了重装也没用）：
    /// NoCandidates = 文件夹里本来就没有文档（不是失败，是空状态）
    /// NoText       = 有文档但取不出正文（Office/PDF 真的读不了）
    /// 网络/服务端/解析 = 连接或服务端错误
    /// </summary>
    public enum FailureKind
    {
        /// <summary>
        /// None is the default value, so a Report with no Failure set means success.
        /// </summary>
        None,
        BadUrl,
        NoCandidates,
        NoText,
        Network,
        ClientError,
        ServerError,
        Unparsable,
        Rejected,
        MergeFailed
    }

    /// <summary>
    /// With the defaults, LoadText treats every document as unreadable and Post ends as a Network
    /// failure carrying its reason text. A production caller must set both, plus ApiBaseUrl.
    /// </summary>
    public sealed class Deps
    {
        /// <summary>读单个文档正文：(文件夹, 相对路径) -> 正文；返回 null = 读不了。</summary>
        public Func<string, string, string?> LoadText = (_, _) => null;
        /// <summary>
        /// 向 extract 端点发 JSON（(url, body) -> 结果）。生产实现由调用方注入。
        /// <para>
        /// 三态必须分开（ParseReply 的契约）：没发出去 / 服务端回了 / 回来的不是约定的包——
        /// 统一成"读取失败"会把用户带去重装控件，而控件装得好好的，网断了重装也没用。
        /// </para>
        /// </summary>
        public Func<string, string, HttpOutcome> Post = (_, _) => HttpOutcome.Failed("未装配 HTTP 实现");
        public string ApiBaseUrl = "";
        public string OwnerName = "";
    }

    /// <summary>
    /// A Report is filled stage by stage. After an early failure, only the fields of the stages
    /// that ran hold values.
    /// </summary>
    public sealed class Report
    {
        public int Added;
        public int SkippedRejected;
        public int SkippedDuplicate;
        public int DroppedUnverified;
        public int DroppedMalformed;
        public int ScannedDocs;
        public int UnsupportedFiles;
        public int OverflowFiles;
        public int EmptyDocs;
        public int DroppedByBudget;
        public int TruncatedDocs;
        public string? Error;
        public FailureKind Failure;
        public int HttpStatus;
        public int ReturnedCount;
        public int DroppedClientSide;

        /// <summary>给用户看的一句话结果；Error 非空时是失败原因。</summary>
        public string Summary
        {
            get
            {
                // Once Error is set, the summary shows only the failure and none of the counts.
                if (Error != null) return "提炼失败：" + Error;
                var sb = $"读了 {ScannedDocs} 份文档，新增 {Added} 条判据。";
                if (SkippedDuplicate > 0) sb += $"{SkippedDuplicate} 条已经有了。";
                if (SkippedRejected > 0) sb += $"{SkippedRejected} 条你之前否决过，没有加回来。";
                if (DroppedUnverified > 0) sb += $"{DroppedUnverified} 条因为找不到对应原话被丢弃（模型可能是编的）。";
                if (DroppedMalformed > 0) sb += $"{DroppedMalformed} 条格式不完整被丢弃。";
                if (TruncatedDocs > 0) sb += $"有 {TruncatedDocs} 份文档太长，只读了开头。";
                if (DroppedByBudget > 0) sb += $"有 {DroppedByBudget} 份因为总量超限这次没读。";
                if (EmptyDocs > 0) sb += $"有 {EmptyDocs} 份取不出正文（Office/PDF 可能需要重装组件）。";
                if (UnsupportedFiles > 0) sb += $"另有 {UnsupportedFiles} 个文件的格式读不了，没参与。";
                // The overflow sentence reports ScannedDocs, the number actually read, not the
                // number of files left out.
                if (OverflowFiles > 0) sb += $"文件太多，本次只看了最相关的 {ScannedDocs} 份。";
                return sb;
            }
        }

        /// <summary>给运行日志的一行诊断——排查"为什么 0 条"时看这行就够了。</summary>
        public string Diagnostic =>
            $"failure={Failure} http={HttpStatus} scanned={ScannedDocs} returned={ReturnedCount} " +
            $"added={Added} dup={SkippedDuplicate} rejected={SkippedRejected} " +
            $"unverified={DroppedUnverified} malformed={DroppedMalformed} clientDropped={DroppedClientSide}";
    }

    /// <summary>服务端包的 data 段，客户端保留原话做复核。</summary>
    public sealed class Payload
    {
        /// <summary>
        /// This count and DroppedMalformed are read from the server's data section. Missing or
        /// non-integer values read as 0.
        /// </summary>
        public int DroppedUnverified;
        public int DroppedMalformed;
        public int ReturnedCount;    // 服务端返回的条数（包括客户端复核不过的）
        /// <summary>
        /// ParseReply counts items it refuses here: non-objects, items missing any of the four
        /// string fields, and items with an unknown or "user" basis. ReturnedCount therefore equals
        /// Entries.Count plus this count.
        /// </summary>
        public int DroppedClientSide;
        public List<ProjectCriteriaStore.Entry> Entries = new();
    }

    /// <summary>一次提炼请求的结果。三态必须区分（防回归）。</summary>
    public sealed class PostResult
    {
        public Payload? Payload;
        public ExtractError? Error;
        public int HttpStatus;
    }

    public sealed class ExtractError
    {
        public FailureKind Kind;
        public int HttpStatus;
        public string Text = "未知错误";
    }

    /// <summary>
    /// 解回应 + 客户端复核。
    /// </summary>
    public static PostResult ParseReply(HttpOutcome outcome)
    {
        // No HTTP reply at all means Network. An empty transport reason falls back to a generic
        // message.
        if (!outcome.Completed)
            return new PostResult
            {
                Error = new ExtractError
                {
                    Kind = FailureKind.Network,
                    Text = string.IsNullOrEmpty(outcome.TransportError) ? "网络请求失败" : outcome.TransportError!
                }
            };

        int status = outcome.Status;
        JsonElement root;
        JsonDocument? doc = null;
        // A blank body or a root that is not a JSON object is Unparsable, and the HTTP status is
        // kept for the message. The document is disposed here because the using block below only
        // covers the success path.
        try
        {
            if (string.IsNullOrWhiteSpace(outcome.Body)) throw new JsonException("empty body");
            doc = JsonDocument.Parse(outcome.Body!);
            root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
        }
        catch (Exception)
        {
            doc?.Dispose();
            return new PostResult { HttpStatus = status, Error = new ExtractError { Kind = FailureKind.Unparsable, HttpStatus = status, Text = $"服务端返回不是 JSON（HTTP {status}）" } };
        }

        using (doc)
        {
            // 包体契约：{code,msg,data}。没 data、code 非 0、或 HTTP 非 2xx —— 都当失败，绝不把残缺响应当"0 条判据"。
            var code = root.TryGetProperty("code", out var cEl) && cEl.ValueKind == JsonValueKind.Number ? cEl.GetInt32() : int.MinValue;
            var hasData = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object;
            if (code != 0 || !hasData)
            {
                var msg = root.TryGetProperty("msg", out var mEl) && mEl.ValueKind == JsonValueKind.String ? mEl.GetString() : null;
                // The failure kind follows the HTTP status. For example, 503 with no data gives
                // ServerError, 404 gives ClientError, and 200 with code 1 gives Rejected. The
                // server's msg becomes the text, or "HTTP 200" if msg is absent.
                FailureKind kind = status >= 500 ? FailureKind.ServerError : status >= 400 ? FailureKind.ClientError : FailureKind.Rejected;
                return new PostResult { HttpStatus = status, Error = new ExtractError { Kind = kind, HttpStatus = status, Text = string.IsNullOrEmpty(msg) ? $"HTTP {status}" : msg! } };
            }

            var payload = new Payload();
            // A data object without a criteria array yields an empty, successful payload with zero
            // entries.
            if (dataEl.TryGetProperty("criteria", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    payload.ReturnedCount++;
                    if (el.ValueKind != JsonValueKind.Object) { payload.DroppedClientSide++; continue; }
                    var text = Str(el, "text");
                    var file = Str(el, "source_path");
                    var quote = Str(el, "source_quote");
                    var basis = Str(el, "basis");
                    if (text == null || file == null || quote == null || basis == null) { payload.DroppedClientSide++; continue; }
                    var parsedBasis = BasisFromWire(basis);
                    // Server entries may not claim the User basis. Only quoted, inferred and
                    // edited entries are stored.
                    if (parsedBasis == null || parsedBasis == ProjectCriteriaStore.Basis.User) { payload.DroppedClientSide++; continue; }
                    payload.Entries.Add(new ProjectCriteriaStore.Entry
                    {
                        Text = text,
                        SourceFile = file,
                        SourceQuote = quote,
                        Basis = parsedBasis.Value,
                        Stamp = ""
                    });
                }
            }
            // These are the server's own drop counts. They are reported as received and are
            // separate from DroppedClientSide.
            payload.DroppedUnverified = Int(dataEl, "dropped_unverified");
            payload.DroppedMalformed = Int(dataEl, "dropped_malformed");
            return new PostResult { Payload = payload, HttpStatus = status };
        }
    }

    /// <summary>
    /// Returns null when the key is absent or is not a string. An empty string is returned as-is
    /// and passes the null check above.
    /// </summary>
    private static string? Str(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int Int(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Quoted" or " quoted" gives null and the item is
    /// dropped.
    /// </summary>
    public static ProjectCriteriaStore.Basis? BasisFromWire(string? raw) => raw switch
    {
        "quoted" => ProjectCriteriaStore.Basis.Quoted,
        "inferred" => ProjectCriteriaStore.Basis.Inferred,
        "user" => ProjectCriteriaStore.Basis.User,
        "edited" => ProjectCriteriaStore.Basis.Edited,
        _ => null
    };
}
