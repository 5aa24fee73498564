/*
 * Decides when a folder's criteria should be re-extracted and persists the outcome. Every entry
 * point ends in Consider. Under one lock, Consider applies the per-folder in-flight and
 * quiet-throttle checks, loads the saved State, diffs the current candidate fingerprints against
 * the stored snapshot and revokes criteria from vanished or changed sources. It then either just
 * rewrites the state, or marks the folder in flight and calls the injected Runner outside the
 * lock. The result is saved as criteria_state.json beside the criteria file, logged, passed to the
 * optional completion and announced through CriteriaChanged. The clock, runner and log hooks are
 * static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 项目判据自动重提炼。
    ///
    /// <para>判据的数据流：文档 → 模型提炼 → 写入判据存储。自动化把提炼挪到
    /// 文档到位之后、用户打开表格之前完成：切入文件夹、文档变动、手动重试
    /// 三个入口都走 <see cref="Consider"/>。</para>
    ///
    /// <list type="bullet">
    /// <item><description><b>撤回</b>——出处文件被删掉或改动，
    ///     <see cref="ProjectCriteriaStore.RevokeBySource"/> 把来自它的判据撤回。</description></item>
    /// <item><description><b>节流</b>——背景触发受安静节流与失败退避约束；
    ///     文档变动入口先清掉安静节流；手动重提炼不受限。</description></item>
    /// <item><description><b>通知</b>——判据集刷新后发 <see cref="CriteriaChanged"/>。</description></item>
    /// </list>
    ///
    /// <para>出错不静默：<see cref="State.LastError"/> 落盘，状态行可点重试。</para>
    /// </summary>
    public static class CriteriaAutoExtract
    {
        /// <summary>安静节流：距上次检查的最小间隔（秒）。手动重提炼不受限。</summary>
        public const double MinRecheckIntervalSeconds = 45;
        /// <summary>失败后背景节流退避窗口（秒）。</summary>
        public const double FailureBackoffSeconds = 600;
        /// <summary>状态文件名，落在判据目录下。</summary>
        public const string StateFileName = "criteria_state.json";

        private static readonly JsonSerializerOptions StateJson = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>系统时钟：UTC 的 Unix 秒（带毫秒小数）。</summary>
        public static readonly Func<double> SystemClock =
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>时钟。下方每一处取时点都经它；离线测试可注入。</summary>
        public static Func<double> NowUnix { get; set; } = SystemClock;

        /// <summary>未装配时的提炼体：直接报失败，不把真失败伪装成空操作。</summary>
        public static readonly Func<string, ISet<string>, CriteriaExtractor.Report>
            UnconfiguredRunner = (_, _) => new CriteriaExtractor.Report
            {
                Failure = CriteriaExtractor.FailureKind.BadUrl,
                Error = "提炼流水线未装配（CriteriaExtractorHost.Install 没有被调用）",
            };

        /// <summary>提炼流水线；装配时注入。</summary>
        public static Func<string, ISet<string>, CriteriaExtractor.Report> Runner { get; set; } =
            UnconfiguredRunner;

        /// <summary>日志口；和装配模块一起注入。</summary>
        public static Action<string, bool>? Log { get; set; }

        /// <summary>
        /// Gate guards InFlight and LastCheckedAt. Both are in-memory only and keyed by the folder
        /// string with ordinal comparison, so two spellings of the same folder are tracked
        /// separately.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly HashSet<string> InFlight = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the Unix-seconds time of the last non-forced check for each folder. It is not
        /// persisted, so restarting the process lifts the quiet throttle.
        /// </summary>
        private static readonly Dictionary<string, double> LastCheckedAt = new(StringComparer.Ordinal);

        /// <summary>判据集被刷新（含撤回）。参数是文件夹。</summary>
        public static event Action<string?>? CriteriaChanged;

        /// <summary>确认、撤销等任何改写判据表的地方都调它，而不是只有
        /// 自动刷新调——订阅者才能随之刷新。</summary>
        public static void NotifyCriteriaChanged(string folder)
        {
            // Subscribers run synchronously on the caller's thread. When called from Consider,
            // that is a thread-pool thread.
            CriteriaChanged?.Invoke(folder);
        }

        /// <summary>状态文件路径。落在判据目录（而非文件夹）下：外部删了整个
        /// 判据目录时不能留下一个记着"已处理过 N 份文档"的状态去误导，
        /// 必须被它一起带走。</summary>
        public static string StatePath(string folder) => Path.Combine(
            Path.GetDirectoryName(ProjectCriteriaStore.CriteriaPath(folder)) ?? "",
            StateFileName);

        /// <summary>读状态。读不到 / 解析不出 → 空（= 从未处理过，下次切入
        /// 会全量提炼一次）。</summary>
        public static State LoadState(string folder)
        {
            try
            {
                var p = StatePath(folder);
                if (!File.Exists(p)) return new State();
                var s = JsonSerializer.Deserialize<State>(File.ReadAllText(p), StateJson);
                if (s is null) return new State();
                // A file whose "files" value is null would leave Files null; an empty ordinal map
                // is put in its place so the snapshot diff can use it.
                s.Files ??= new Dictionary<string, long>(StringComparer.Ordinal);
                return s;
            }
            catch (Exception)
            {
                return new State();
            }
        }

        /// <summary>
        /// Failures are logged, not thrown. The previous state file stays, and the next run diffs
        /// against the older snapshot.
        /// </summary>
        private static void SaveState(string folder, State s)
        {
            try
            {
                var p = StatePath(folder);
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(p, JsonSerializer.Serialize(s, StateJson), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log?.Invoke("写状态文件失败 folder=" + folder + " err=" + e.Message, true);
            }
        }

        /// <summary>右上角状态行。返回 null = 不显示（从未处理过）；
        /// LastError → 失败行（可点重试）。</summary>
        public static (string text, bool failed)? StatusLine(string folder)
        {
            var st = LoadState(folder);
            if (st.LastError is not null)
                return ("提炼失败：" + st.LastError + "\u3000（可点右上角重试）", true);
            // LastRunAt 0 is the default of a new State, which is also what a missing or
            // unparsable file yields.
            if (st.LastRunAt == 0) return null;
            return (string.IsNullOrEmpty(st.LastSummary)
                ? "已读过这个文件夹的文档。"
                : st.LastSummary, false);
        }

        /// <summary>切入文件夹时的重提炼。背景线程跑流水线，不碰 UI。</summary>
        public static void OnFolderActivated(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            // Returns at once; Consider runs on a thread-pool thread.
            Task.Run(() => Consider(folder, force: false));
        }

        /// <summary>支撑文档集变动时的重提炼：先清掉安静节流再考虑。</summary>
        public static void OnDocumentsChanged(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            // Dropping the folder's last-check time keeps the quiet throttle from swallowing this
            // trigger. The failure backoff still applies.
            Task.Run(() => Consider(folder, force: false, clearThrottle: true));
        }

        /// <summary>手动重提炼（状态行点击）：绕过安静节流和失败退避，
        /// 把全部候选文档送模型。</summary>
        public static void RunNow(string folder, Action<CriteriaExtractor.Report>? completion = null)
        {
            // completion fires only if Consider gets past its in-flight check. When another run
            // for the folder is already in flight, it is never called.
            Task.Run(() => Consider(folder, force: true, completion: completion));
        }

        /// <summary>后台执行，Runner 的异常翻译成 Report 而不是泄漏到线程池。
        /// <paramref name="force"/> = 手动重提炼：跳过安静节流、失败退避和
        /// "文档未变"的早退。</summary>
        public static void Consider(string folder, bool force, bool clearThrottle = false,
            Action<CriteriaExtractor.Report>? completion = null)
        {
            Dictionary<string, long> fresh;
            ISet<string>? targets;
            ProjectCriteriaStore.RevokeResult revoked;
            State st;
            lock (Gate)
            {
                // This return records nothing, so the skipped trigger leaves no trace in the
                // throttle or the state.
                if (InFlight.Contains(folder)) return; // 同一文件夹不重入
                if (clearThrottle) LastCheckedAt.Remove(folder);
                if (!force)
                {
                    if (LastCheckedAt.TryGetValue(folder, out var last)
                        && NowUnix() - last < MinRecheckIntervalSeconds) return;
                    // The timestamp is set before the later checks, so even a trigger that then
                    // bails out restarts the 45 s window. Example: triggers at t=0 and t=30 mean
                    // the second returns; a trigger at t=50 passes.
                    LastCheckedAt[folder] = NowUnix();
                }

                st = LoadState(folder);
                // 上次失败后，背景触发在退避窗口内不重试；force 不走这里。
                if (!force && st.LastError != null
                    && NowUnix() - st.LastRunAt < FailureBackoffSeconds) return;
                // The fingerprints come from Rank, so only the top MaxDocuments picks are tracked.
                // A file that drops out of the picks shows up here as vanished.
                fresh = CriteriaCandidates.CandidateFingerprints(folder);
                var prev = st.Files;

                // 与上次快照比出新增/变更和消失的出处。
                var changedFiles = new HashSet<string>(StringComparer.Ordinal);
                // A source is changed when it is new or its mtime seconds differ. Example: prev
                // {a:100} and fresh {a:100, b:200} give changedFiles {b}.
                foreach (var kv in fresh)
                    if (!prev.TryGetValue(kv.Key, out var prevDate) || prevDate != kv.Value)
                        changedFiles.Add(kv.Key);
                var vanished = new HashSet<string>(prev.Keys.Where(k => !fresh.ContainsKey(k)),
                    StringComparer.Ordinal);
                if (!force)
                {
                    if (fresh.Count == 0 && vanished.Count == 0) return; // 没有候选文档、也没有消失的出处就什么都不做
                    // 上次失败过就不早退，让文档未变的触发也能重试。
                    if (changedFiles.Count == 0 && vanished.Count == 0 && st.LastError == null) return;
                }

                revoked = new ProjectCriteriaStore.RevokeResult();
                // Changed sources are revoked as well as vanished ones. Revocation happens before
                // the model call and is not undone if the run fails.
                if (vanished.Count > 0 || changedFiles.Count > 0)
                {
                    var vanishedSources = new HashSet<string>(vanished, StringComparer.Ordinal);
                    vanishedSources.UnionWith(changedFiles);
                    revoked = ProjectCriteriaStore.RevokeBySource(folder, vanishedSources);
                }

                // 没文档变化可读：只把状态摆正，不调模型。
                if (changedFiles.Count == 0 && !force)
                {
                    st.Files = fresh;
                    (st.Signature, _) = CriteriaCandidates.SignatureOf(fresh);
                    if (vanished.Count > 0) st.LastSummary = revoked.Total > 0
                        ? RevokeSentence(revoked)
                        : $"有 {vanished.Count} 份文档被删除，其中没有提炼过判据，列表不受影响。";
                    SaveState(folder, st);
                    // Notifies even though no model call happened, because revocation may have
                    // changed the criteria table.
                    CriteriaChanged?.Invoke(folder);
                    return;
                }

                // InFlight is marked inside the same lock as the checks, so a concurrent Consider
                // for this folder stops at the in-flight check.
                InFlight.Add(folder);
                // force → null = "全量"；否则只送新增/变更的部分。
                targets = force ? null : changedFiles;
            }

            // Used only for the log line. A forced run counts every fresh candidate.
            var count = targets?.Count ?? fresh.Count;
            Log?.Invoke(
                $"自动提炼开始 folder={folder} force={(force ? "true" : "false")} "
                + $"送模型 {count} 份 撤回 {revoked.Total} 条", false);
            CriteriaExtractor.Report report;
            try
            {
                // Runs outside the lock so that other folders' triggers are not blocked during the
                // model call.
                report = Runner(folder, targets!);
            }
            catch (Exception e)
            {
                report = new CriteriaExtractor.Report
                {
                    Failure = CriteriaExtractor.FailureKind.Unparsable,
                    Error = e.Message,
                };
            }
            finally
            {
                // Runs after the catch has already turned an exception into an Unparsable report,
                // so the in-flight mark is always cleared.
                lock (Gate) InFlight.Remove(folder);
            }

            lock (Gate)
            {
                // A new State is built rather than updating st, so every field reflects this run.
                var s = new State();
                // On failure the old snapshot is kept, so the same changes show up as changed
                // again on the next try. On success the snapshot taken before the run is stored, so
                // edits made during the run show up as changed on a later trigger.
                var files = report.Error is null
                    ? fresh : st.Files;
                // A failed run stores an empty signature.
                s.Signature = report.Error is null
                    ? CriteriaCandidates.SignatureOf(files).signature : "";
                // Set on both success and failure; the failure backoff measures from this time.
                s.LastRunAt = NowUnix();
                s.Files = files;
                // 有撤回时成功和失败都包上撤回那一句。
                s.LastSummary = revoked.Total > 0
                    ? RevokeSentence(revoked) + report.Summary
                    : report.Summary;
                s.LastError = report.Error;
                s.LastAdded = report.Added;
                s.LastScanned = report.ScannedDocs;
                SaveState(folder, s);
            }

            if (report.Error is not null)
                Log?.Invoke($"自动提炼失败 folder={folder} err={report.Error} {report.Diagnostic}", true);
            else
                Log?.Invoke($"自动提炼完成 folder={folder} added={report.Added} {report.Diagnostic}", false);
            // completion and CriteriaChanged fire on the background thread, after the state has
            // been saved.
            completion?.Invoke(report);
            CriteriaChanged?.Invoke(folder);
        }

        /// <summary>撤回结果的一句话：按文档列出撤回的条数。</summary>
        public static string RevokeSentence(ProjectCriteriaStore.RevokeResult r)
        {
            // Ordinal sorting keeps the sentence stable. Example: {"b/x.md":2, "a.md":1} gives
            // "《a.md》变动，撤回 1 条；《x.md》变动，撤回 2 条（你手写和改写过的都保留）。"
            var names = r.Revoked.Keys.ToList();
            names.Sort(StringComparer.Ordinal);
            var pieces = names.Select(f => $"《{LastPathComponent(f)}》变动，撤回 {r.Revoked[f]} 条");
            return string.Join("；", pieces) + "（你手写和改写过的都保留）。";
        }

        /// <summary>展示用的文件名尾段（按 / 和 \ 都切）。</summary>
        public static string LastPathComponent(string path)
        {
            var s = path ?? "";
            // "a/b\\c.txt" gives "c.txt", a path with no separator comes back whole, and a
            // trailing separator gives an empty string.
            var i = s.LastIndexOfAny(new[] { '/', '\\' });
            return i < 0 ? s : s[(i + 1)..];
        }

        /// <summary>清空安静节流的时间戳和在途记录（测试用）。</summary>
        public static void ResetThrottleForTests()
        {
            // Clears only in-memory state; the state files on disk stay.
            lock (Gate) { LastCheckedAt.Clear(); InFlight.Clear(); }
        }

        /// <summary>自动提炼的落盘状态，每个文件夹一份。</summary>
        public sealed class State
        {
            /// <summary>
            /// Key names are fixed in camelCase. lastError is left out when null, so a missing key
            /// reads back as null, meaning no recorded error.
            /// </summary>
            [JsonPropertyName("lastRunAt")]
            public double LastRunAt { get; set; }

            [JsonPropertyName("lastError")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string? LastError { get; set; }

            [JsonPropertyName("lastAdded")]
            public int LastAdded { get; set; }

            [JsonPropertyName("lastScanned")]
            public int LastScanned { get; set; }

            [JsonPropertyName("signature")]
            public string Signature { get; set; } = "";

            [JsonPropertyName("files")]
            public Dictionary<string, long> Files { get; set; } = new(StringComparer.Ordinal);

            [JsonPropertyName("lastSummary")]
            public string LastSummary { get; set; } = "";
        }
    }
}
