/*
 * Keeps side-panel tab lists in memory as one SidePanelState bucket per PanelOwner, and mirrors
 * each change into a per-tenant SidePanelCacheStore file. Every public read and write takes _gate
 * and first calls EnsureLoaded, which reloads all buckets when the tenant provider returns a
 * tenant other than the one the loaded cache holds. Reads hand out clones. Writes go through
 * Mutate, which changes the live bucket, drops it if it ends up empty and writes its snapshot into
 * the cache. Load rebuilds buckets from the stored snapshots, and Snapshot turns a bucket back
 * into its stored form, leaving cloud-pc tabs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 侧拉框全局 store：
    /// - 数据按归属者分桶，切会话 / 项目只换读写桶，这里不关 tab
    /// - 内存为准读写，只在 tab 生命周期事件落盘
    /// - 属于哪个账号由磁盘文件决定，与 currentUser 解耦
    /// 这是侧拉框数据的唯一入口：聊天页侧拉框与未来独立侧拉框窗共用同一个 store，
    /// 不另立数据源。
    /// </summary>
    public sealed class SidePanelStore
    {
        private readonly string _filePath;
        private readonly string _legacyH5FilePath;
        private readonly Func<string> _tenantProvider;
        private readonly Action<string>? _log;
        /// <summary>
        /// EnsureLoaded compares this cache's tenant with the provider's current one to decide
        /// whether to reload. Mutate writes changes through it only while it is non-null.
        /// </summary>
        private SidePanelCacheStore? _cache;          // 当前内存持有的账号；null = 本次尚未读过磁盘
        private readonly object _gate = new();
        /// <summary>
        /// Holds only non-empty buckets: Mutate removes a bucket that ends up empty and Load skips
        /// empty ones. A missing owner and an empty state therefore read the same through State.
        /// </summary>
        private Dictionary<PanelOwner, SidePanelState> _states = new();
        /// <summary>
        /// One clock serves every bucket, so the ActivatedSeq ticks from Load, Upsert, Activate and
        /// TransferFile all come from a single counter.
        /// </summary>
        private readonly SidePanelClock _clock = new();

        public SidePanelStore(string filePath, string legacyH5FilePath, Func<string> tenant, Action<string>? log = null)
        {
            _filePath = filePath;
            _legacyH5FilePath = legacyH5FilePath;
            _tenantProvider = tenant;
            _log = log;
        }

        /// <summary>装桶后填；null 则按全员可淘汰处理。</summary>
        public Func<SidePanelTab, bool>? CanEvict { get; set; }

        /// <summary>全量只读快照（供单测读结果）。</summary>
        public IReadOnlyDictionary<PanelOwner, SidePanelState> States
        {
            get
            {
                lock (_gate)
                {
                    EnsureLoaded();
                    // Each value is cloned, so callers of the snapshot cannot reach the live
                    // buckets.
                    return _states.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
                }
            }
        }

        /// <summary>当前属于哪个账号（没登录是 null）——结论刷新面板发现串了号据此放弃写回。</summary>
        public string? Tenant
        {
            get
            {
                // There is no EnsureLoaded call here, so this reports the tenant that was last
                // loaded. It can differ from the provider's tenant until the next read or write
                // triggers a reload.
                lock (_gate) return _cache?.Tenant;
            }
        }

        // 读 —— 返回副本，调用方不许绕开 store 改数据。

        public SidePanelState State(PanelOwner owner)
        {
            lock (_gate)
            {
                EnsureLoaded();
                // An owner with no bucket gets a fresh empty state rather than null, so callers
                // never need a null check.
                return _states.TryGetValue(owner, out var s) ? s.Clone() : new SidePanelState();
            }
        }

        public bool HasWebTab(PanelOwner owner) => State(owner).Tabs.Any(t => t.Kind == SidePanelKind.Web);

        public string? ActiveFilePath(PanelOwner owner)
        {
            var tab = State(owner).ActiveTab;
            return tab?.Kind == SidePanelKind.File ? tab.Url : null;
        }

        /// <summary>当前归属者：项目总是胜过会话；都没有则 null。openedProjectId 是最近一次
        /// 真正进入的项目，与同步进来的 currentProjectId 分开。</summary>
        public static PanelOwner? CurrentOwner(string? openedProjectId, string? currentSessionId)
        {
            // A non-empty project id wins even when a session id is also set. For example, ("p1",
            // "s1") gives the project owner p1.
            if (!string.IsNullOrEmpty(openedProjectId)) return PanelOwner.Project(openedProjectId);
            if (!string.IsNullOrEmpty(currentSessionId)) return PanelOwner.Session(currentSessionId!);
            return null;
        }

        // 写 —— 归属者写死参数，调用方不许传 currentUser。落盘挂在各 tab 生命周期原语的公开
        // 变更方法里；批量入口不会叠加多次写盘。

        /// <summary>打开一个 tab。归属者、开启方、类型登记都由调用方显式传入，不在 store 内偷读环境。</summary>
        public SidePanelState.UpsertResult Open(
            PanelOwner owner, string key, SidePanelKind kind, string url, string title,
            SidePanelOpener opener, string? bfpToken = null, bool activate = true, bool isolated = false)
        {
            SidePanelState.UpsertResult? result = null;
            // The tab limit is fixed at 8 here. CanEvict is read at call time, so a null value
            // lets every tab be evicted.
            Mutate(owner, (s, clock) => result = s.Upsert(key, kind, url, title, opener, bfpToken, activate,
                clock, 8, isolated, CanEvict));
            // Mutate runs the lambda synchronously before returning, so result is always assigned
            // by this point.
            if (result!.Evicted.Count > 0)
                _log?.Invoke($"{owner.StorageKey} 满 8 个，淘汰 " + string.Join(",",
                    result.Evicted.Select(t => $"{t.Id}({SidePanelKindInfo.Name(t.Kind)})")));
            return result;
        }

        /// <summary>工作区整理：文件 tab 跟文件从 from 搬到 to，不净开净关 tab。</summary>
        public void TransferFile(PanelOwner from, PanelOwner to, string id)
        {
            // Moving within the same owner would only close the tab and add it back, so that case
            // is skipped.
            if (from == to) return;
            SidePanelTab? moved = null;
            // Only File-kind tabs move. A missing id or any other kind leaves moved null, and
            // neither bucket changes.
            Mutate(from, (s, clock) => { if (s.TabById(id)?.Kind == SidePanelKind.File) moved = s.Close(id, clock); });
            if (moved == null) return;
            // This is a second, separate Mutate, so it takes its own lock and cache write. The
            // source bucket has already been saved without the tab at this point.
            Mutate(to, (s, clock) =>
            {
                var existing = s.TabByKey(moved.Key);
                // The tab that moved keeps its own id. Any tab in the target with the same key is
                // closed first, so the key stays unique within the bucket.
                if (existing != null) s.Close(existing.Id, clock);  // 目标已开着同一文件：结果是旧 tab 激活 + 回收整理态
                s.Tabs.Add(moved);
                // A fresh tick makes the moved tab the most recently activated one in the target
                // bucket, and it also becomes the active tab.
                moved.ActivatedSeq = clock.Tick();
                s.ActiveId = moved.Id;
                s.Visible = true;
            });
        }

        /// <summary>tab 跟文件一起恢复 / 改名后对准文件的新位置。原地改路径，不关 tab。</summary>
        public void RebindFile(PanelOwner owner, string id, string path, string title)
            => Mutate(owner, (s, clock) =>
            {
                var t = s.TabById(id);
                if (t == null || t.Kind != SidePanelKind.File) return;
                // The key comes from the standardized path, while Url and Title keep the values
                // exactly as the caller passed them.
                var key = SidePanelKeys.File(SidePanelPaths.Standardize(path));
                var collide = s.TabByKey(key);
                // Another tab already holding the new key is closed, so after the rebind no two
                // tabs in the bucket share a key.
                if (collide != null && collide.Id != id) s.Close(collide.Id, clock);
                t.Key = key; t.Url = path; t.Title = title;
            });

        /// <summary>关掉一个 tab。返回被关的那个；不存在时返回 null。</summary>
        public SidePanelTab? Close(PanelOwner owner, string id)
        {
            SidePanelTab? removed = null;
            Mutate(owner, (s, clock) => removed = s.Close(id, clock));
            return removed;
        }

        public SidePanelTab? CloseKey(PanelOwner owner, string key)
        {
            // The id is found on a copy, then Close looks it up again under the lock. An unknown
            // key returns null without touching the bucket.
            var id = State(owner).TabByKey(key)?.Id;
            return id != null ? Close(owner, id) : null;
        }

        public void Activate(PanelOwner owner, string id) => Mutate(owner, (s, clock) => s.Activate(id, clock));

        /// <summary>当前激活 tab 刚被交互（画布点击 / 拉宽到大 / 输入）：记一次激活时间。</summary>
        public void TouchActive(PanelOwner owner)
        {
            // With no active tab there is nothing to touch, and no write happens.
            var id = State(owner).ActiveId;
            if (id == null) return;
            Mutate(owner, (s, clock) =>
            {
                var visible = s.Visible;
                s.Activate(id, clock);
                s.Visible = visible;    // 交互不该把收起的侧拉框顶开
            });
        }

        public void Move(PanelOwner owner, int from, int to) => Mutate(owner, (s, _) => s.Move(from, to));

        public void SetVisible(PanelOwner owner, bool on) => Mutate(owner, (s, _) => s.SetVisible(on));

        /// <summary>临时态，故意不落盘。</summary>
        public void SetAiOperating(PanelOwner owner, string id, bool on)
        {
            // This bypasses Mutate, so the cache never sees the flag. If the owner or the tab is
            // missing, the call does nothing.
            lock (_gate)
            {
                EnsureLoaded();
                if (_states.TryGetValue(owner, out var s) && s.TabById(id) is { } t) t.AiOperating = on;
            }
        }

        /// <summary>激活工作表变了：会话 excel 桶恰好一个 tab。动不到
        /// user 级文件的 excel tab。* 会话没有交接的概念，不做丢弃交接快照这类清理。</summary>
        public void SyncSessionExcel(string sid, string? path)
        {
            var owner = PanelOwner.Session(sid);
            // A null or empty path makes want null. Every session-opened Excel tab is then closed
            // and none is opened.
            var want = string.IsNullOrEmpty(path) ? null : SidePanelKeys.Excel(path);
            // Only tabs opened by the session are closed. Excel tabs with any other opener are
            // left in place.
            foreach (var old in State(owner).Tabs.Where(t =>
                         t.Kind == SidePanelKind.Excel && t.Opener == SidePanelOpener.Session && t.Key != want).ToList())
                Close(owner, old.Id);
            // Open runs only when no tab already has the key, so calling this again with the same
            // path changes nothing.
            if (want != null && State(owner).TabByKey(want) == null)
                Open(owner, want, SidePanelKind.Excel, path!, SidePanelPaths.FileName(path!),
                    SidePanelOpener.Session, activate: true);
        }

        /// <summary>web tab 导航后更新 url（落盘）。bfp 是 ticket 带的参数，进 key；这里的 url 已撤掉 ticket，
        /// 但换过 ticket（换过桶）后纯 URL 切换 url 相同而 key 不同——那是个新 tab（非主路径 web）。</summary>
        public bool UpdateUrl(PanelOwner owner, string id, string url)
        {
            var changed = false;
            Mutate(owner, (s, _) =>
            {
                if (s.TabById(id) is not { } t) return;
                if (t.Url == url) return;   // 子 frame 导航也会触发，单子 tab 时可能循环
                t.Url = url; changed = true;
            });
            return changed;
        }

        /// <summary>web tab 文档标题变了（落盘；相同不变，不浪费写盘）。</summary>
        public bool SetTitle(PanelOwner owner, string id, string title)
        {
            var changed = false;
            Mutate(owner, (s, _) =>
            {
                // An unknown id or an unchanged title returns false, and changed stays false.
                if (s.TabById(id) is not { } t || t.Title == title) return;
                t.Title = title; changed = true;
            });
            return changed;
        }

        /// <summary>实时稿 tab 是会话自己的：URL 里 30 位 ID 与会话 ID 对不上直接关掉（同 2s 实时稿）。</summary>
        /// <param name="sid">触发时刻的会话 ID——异步等待期间焦点可能已离开该会话，调用方不再读 currentUser。</param>
        /// <returns>关掉说明；null = 没越界。</returns>
        public string? ValidateLiveOwnership(string sid)
        {
            var owner = PanelOwner.Session(sid);
            var closed = new List<string>();
            foreach (var t in State(owner).Tabs.Where(t => t.Kind == SidePanelKind.Report).ToList())
            {
                // A null id means the URL carries no live-session id, so the tab is kept. An empty
                // string means the id is missing; the tab is closed and labelled "<缺失>" in the
                // note.
                var liveSid = SidePanelPaths.LiveSessionIdOf(t.Url);
                if (liveSid == null || liveSid == sid)
                    continue;
                Close(owner, t.Id);
                closed.Add($"会话 {sid} 的 tab {t.Id} 是会话 {(liveSid.Length == 0 ? "<缺失>" : liveSid)} 的实时稿，已关掉");
            }
            return closed.Count > 0 ? string.Join("；", closed) : null;
        }

        /// <summary>重读当前账号的文件（测试 / 登录续登后可用）。</summary>
        public void Reload(string tenant)
        {
            // Unlike EnsureLoaded, this rereads the file even when the tenant has not changed.
            lock (_gate) Load(SidePanelCacheStore.NormalizeTenant(tenant));
        }

        /// <summary>登录清场（7.10 登出自动化）：内存清空，这台电脑的本地文件一并删掉，不进垃圾桶。
        /// 没登录就是空桶；再操作时 EnsureLoaded 会按当时的账号重新读一次（新户拿新户的，旧户 md5 不变还在）。</summary>
        public void ClearAll()
        {
            lock (_gate)
            {
                // Clearing _cache makes the next EnsureLoaded see a tenant mismatch and read from
                // disk again.
                _states = new();
                _cache = null;
                SidePanelCacheStore.DeleteAll(_filePath);
            }
        }

        // ---- 内部 --------------------------------------------------------------

        private void Mutate(PanelOwner owner, Action<SidePanelState, SidePanelClock> body)
        {
            lock (_gate)
            {
                EnsureLoaded();
                // A new state object is only stored if body leaves it non-empty, so probing an
                // unknown owner does not create a bucket.
                if (!_states.TryGetValue(owner, out var s)) s = new SidePanelState();
                // 失败的变更可能在返回前已经改了内存（Upsert 超额淘汰时 Ensure 已写入 _states），
                // 读回状态并落盘，磁盘才能跟上这些半成品变更。
                body(s, _clock);
                // An empty bucket is removed from memory, and its cache entry is set to null
                // instead of an empty snapshot.
                if (s.IsEmpty)
                    _states.Remove(owner);
                else
                    _states[owner] = s;
                // 没登录就没地方写，内存照常更新；登录续登后会从零读。
                if (_cache is { } c) c.Set(owner.StorageKey, s.IsEmpty ? null : Snapshot(s));
            }
        }

        /// <summary>租户一变就换桶（再登录 / 登出再登录），账号随 currentUser 走。</summary>
        private void EnsureLoaded()
        {
            // The tenant is normalized before comparing, so only a change in the normalized value
            // triggers Load.
            var tenant = SidePanelCacheStore.NormalizeTenant(_tenantProvider());
            if (_cache?.Tenant != tenant) Load(tenant);
        }

        private void Load(string tenant)
        {
            // The legacy H5 path goes to the cache loader along with the main file. Any note it
            // returns is appended to the log line below.
            var cache = SidePanelCacheStore.Load(_filePath, tenant, _legacyH5FilePath);
            var states = new Dictionary<PanelOwner, SidePanelState>();
            foreach (var (k, snap) in cache.Owners)
            {
                // Storage keys that do not parse into a PanelOwner are skipped, so their tabs
                // never reach memory.
                if (PanelOwner.FromStorageKey(k) is not { } owner) continue;
                // Tabs are replayed through Upsert with no bfp token, activation off, the limit of
                // 8 and no CanEvict filter. A key that appears twice in a snapshot keeps only its
                // first occurrence.
                var s = new SidePanelState();
                foreach (var ts in snap.Tabs)
                    if (s.TabByKey(ts.Key) == null)
                        s.Upsert(ts.Key, ts.Kind, ts.Url, ts.Title, ts.Opener, null, false, _clock, 8, ts.Isolated, null);
                // A saved active key that matches no tab yields null, and the next line falls back
                // to the first tab.
                s.ActiveId = snap.ActiveKey != null ? s.TabByKey(snap.ActiveKey)?.Id : null;
                s.ActiveId ??= s.Tabs.FirstOrDefault()?.Id;
                s.Visible = snap.Visible && !s.IsEmpty;     // 空桶不该开着框
                if (!s.IsEmpty) states[owner] = s;
            }
            _states = states;
            _cache = cache;
            _log?.Invoke($"tab 清单换到租户 {tenant} 的桶：{states.Count} 个归属者、" +
                $"{states.Values.Sum(s => s.Tabs.Count)} 个 tab" + (cache.LoadNote != null ? "；" + cache.LoadNote : ""));
        }

        /// <summary>cloud-pc 默认 tab 不落盘。</summary>
        public static SidePanelOwnerSnapshot Snapshot(SidePanelState s)
        {
            // CloudPc tabs are filtered out, so they never reach disk and are absent after the
            // next Load.
            var tabs = s.Tabs.Where(t => t.Kind != SidePanelKind.CloudPc)
                .Select(t => new SidePanelTabSnapshot(t.Key, t.Kind, t.Url, t.Title, t.Opener, t.Isolated)).ToList();
            var active = s.ActiveTab;
            // If the active tab is a CloudPc tab, the stored active key is null, and Load then
            // activates the first stored tab.
            return new SidePanelOwnerSnapshot(tabs, active?.Kind != SidePanelKind.CloudPc ? active?.Key : null, s.Visible);
        }
    }
}
