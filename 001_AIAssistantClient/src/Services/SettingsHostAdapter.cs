/*
 * Connects a web-based settings page to the desktop host. Messages arrive in HandleAsync as a type
 * plus a JSON payload, and each answer or push goes out through the Send delegate as
 * settings.result, settings.changed, settings.trace or settings.invalidated. Each request is
 * checked against three identity values the host hands out: the host instance id, the page session
 * id and the context epoch. Results that belong to a superseded page or signed-in identity are
 * dropped. Reads reply with a cached snapshot at once, then refresh slow remote data in the
 * background and push the newer snapshot. Writes go through Patch or ExecuteAsync one at a time,
 * and a one-second dispatcher timer republishes the current section whenever its serialized
 * snapshot changes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using AIAssistantClient.Models;
using Microsoft.Win32;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Fields are plain instance state without locks. IdentityChanged and the timer both run their
    /// work through the supplied dispatcher, and the epoch is the one value changed with
    /// Interlocked.
    /// </summary>
    public sealed class SettingsHostAdapter
    {
        private readonly ConfigManager _config;
        private readonly AppState _state;
        private readonly ServerlessAPIClient _api;
        private readonly VoiceService _voice;
        private readonly OAuthManager _oauth;
        private readonly UpdateCheckService _update;
        private readonly HealthSnapshotService _health;
        private readonly SupportBundleService _bundle;
        private readonly DiagnosticUploadService _upload;
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _timer;
        private readonly Func<string,string,Task> _switchTenant;
        /// <summary>
        /// Camel-case options used wherever a snapshot is serialized for change detection.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        /// <summary>
        /// Replay guard holding keys of the form session:requestId that were already handled.
        /// _seenOrder keeps insertion order so that only the newest 128 keys stay in _seen.
        /// </summary>
        private readonly HashSet<string> _seen = new();
        private readonly Queue<string> _seenOrder = new();
        /// <summary>
        /// Maps a section name to its most recent operation message, which that section's snapshot
        /// shows as a notice.
        /// </summary>
        private readonly Dictionary<string,string> _operations = new();
        /// <summary>
        /// Holds the last 32 actions in start order. Snapshot reports the ones for the requested
        /// section and settles running update.* entries against the update service.
        /// </summary>
        private readonly List<Operation> _operationHistory = new();
        /// <summary>
        /// One tracked action. State starts as running and moves to succeeded, cancelled or unknown
        /// in HandleAsync. update.* operations stay running there and are moved to succeeded or
        /// failed later by Snapshot.
        /// </summary>
        private sealed class Operation
        {
            public string OperationId { get; init; } = Guid.NewGuid().ToString("N");
            public string Op { get; init; } = "";
            public string Section { get; init; } = "";
            public string State { get; set; } = "running";
            public string Message { get; set; } = "正在处理";
        }
        /// <summary>
        /// Host instance id, replaced on every StartHostInstance so that pages loaded for an
        /// earlier instance fail the hostInstanceId check.
        /// </summary>
        private string _host = Guid.NewGuid().ToString("N");
        /// <summary>
        /// _session is created by a subscribe that has no pageSessionId. _subscription is non-empty
        /// only while pushes are wanted. _lastSnapshot holds the last serialized snapshot, used for
        /// change detection.
        /// </summary>
        private string _session = "", _subscription = "", _section = "general", _lastSnapshot = "";
        /// <summary>
        /// Context epoch, bumped on every identity change. Requests capture it on entry and Current
        /// compares against it, so work that finishes after a change is discarded.
        /// </summary>
        private long _epoch;
        /// <summary>
        /// Push counter for the current subscription. It is reset to 0 on subscribe and incremented
        /// for each settings.changed sent.
        /// </summary>
        private int _sequence;
        /// <summary>
        /// _busy admits one patch or action at a time. _logsExpanded decides whether the logs
        /// section reads the file tail.
        /// </summary>
        private bool _active, _busy, _logsExpanded;
        /// <summary>
        /// Queued task count from the last diagnostics refresh. Null means it was never fetched or
        /// the last fetch failed.
        /// </summary>
        private int? _queued;
        /// <summary>
        /// Per-section error text from the latest background refresh, removed when a refresh of
        /// that section succeeds.
        /// </summary>
        private readonly Dictionary<string,string> _refreshErrors = new();
        /// <summary>
        /// Keys of the form epoch:session:section for refreshes in flight, so that a repeated
        /// subscribe or get does not start a duplicate refresh.
        /// </summary>
        private readonly HashSet<string> _refreshing = new();
        /// <summary>
        /// Runs from construction and restarts on StartHostInstance. Its elapsed time at the first
        /// handshake is reported as host.open_to_handshake.
        /// </summary>
        private readonly Stopwatch _loadingWatch = Stopwatch.StartNew();
        private string _diagResult = "", _diagUploadLogId = "", _diagExportPath = "", _feishuError = "";
        private bool _diagFailed;
        /// <summary>
        /// Tenants from the last general refresh. account.switch accepts only an id present in this
        /// list.
        /// </summary>
        private List<(string id,string name)> _tenants = new();
        /// <summary>
        /// Running-application list from the last integrations refresh, returned only in
        /// integrations snapshots.
        /// </summary>
        private object[] _apps = Array.Empty<object>();
        /// <summary>
        /// Outbound channel taking a message type and a payload. While it is null, replies, traces
        /// and pushes are skipped.
        /// </summary>
        public Func<string,object,Task>? Send { get; set; }
        public Action? CloseRequested { get; set; }
        public Action? UnderstandingRequested { get; set; }
        /// <summary>「管理应用白名单」（apps.edit）：MainWindow 打开应用授权窗口。</summary>
        public Action? AppsEditRequested { get; set; }
        /// <summary>宿主一次性页面、契约与构建元数据准备完成。</summary>
        public Action? Ready { get; set; }
        /// <summary>
        /// Per-user application data folder, used as the root for configuration, logs and
        /// diagnostics.
        /// </summary>
        private static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIAssistantClient");
        /// <summary>
        /// Stores the services and wires up the identity events. Nothing is served until Open or
        /// StartHostInstance makes the adapter active.
        /// </summary>
        public SettingsHostAdapter(ConfigManager config,AppState state,ServerlessAPIClient api,OAuthManager oauth,UpdateCheckService update,HealthSnapshotService health,SupportBundleService bundle,DiagnosticUploadService upload,VoiceService voice,CliKeyService keys,Dispatcher dispatcher,Func<string,string,Task> switchTenant)
        { _config=config;_state=state;_api=api;_oauth=oauth;_update=update;_health=health;_bundle=bundle;_upload=upload;_voice=voice;_dispatcher=dispatcher;_switchTenant=switchTenant;
            // The DispatcherTimer constructor that takes a handler starts the timer immediately.
            // It is stopped here and only started again by a live subscription.
            _timer=new DispatcherTimer(TimeSpan.FromSeconds(1),DispatcherPriority.Background,async(_,_)=>await PublishAsync(),dispatcher);_timer.Stop();
            // Tenant code changes, authentication changes and reauthentication all invalidate
            // everything tied to the current identity.
            config.TenantCodeChanged+=IdentityChanged;state.AuthenticationChanged+=(_,_)=>IdentityChanged();state.AccountReauthenticated+=(_,_)=>IdentityChanged();
        }
        /// <summary>
        /// The epoch is bumped synchronously, before the dispatcher work runs, so an in-flight
        /// request fails its next Current check even while the clearing is still queued. The queued
        /// work then suspends, drops cached tenants, errors, operations and diagnostic results, and
        /// tells the page to reload.
        /// </summary>
        private void IdentityChanged()
        {Interlocked.Increment(ref _epoch);_dispatcher.InvokeAsync(()=>{Suspend();_queued=null;_tenants.Clear();_refreshErrors.Clear();_operations.Clear();_operationHistory.Clear();_diagResult="";_diagUploadLogId="";_diagExportPath="";_diagFailed=false;Send?.Invoke("settings.invalidated",new{schemaVersion=1});});}
        /// <summary>
        /// Makes the adapter active but clears the session, so the page must send a subscribe
        /// without pageSessionId to start a new one.
        /// </summary>
        public void Open(){_active=true;_session="";}
        /// <summary>
        /// Suspends first so the timer and speech stop, then issues a fresh host id and restarts
        /// the loading stopwatch before reopening.
        /// </summary>
        public void StartHostInstance(){Suspend();_host=Guid.NewGuid().ToString("N");_loadingWatch.Restart();Open();}
        /// <summary>
        /// Stops pushes and any voice preview owned by this adapter. Later requests fail the
        /// _active check until Open runs again.
        /// </summary>
        public void Suspend(){_active=false;_session="";_subscription="";_timer.Stop();_voice?.CancelSpeakOwnedBy(this);}
        /// <summary>
        /// True only while the adapter is active and both the captured epoch and session still
        /// match. Late results, traces and replies are all gated on it.
        /// </summary>
        private bool Current(long epoch,string session)=>_active&&epoch==_epoch&&session==_session;
        /// <summary>
        /// A missing or non-string property reads as an empty string, which later checks treat as
        /// absent.
        /// </summary>
        private static string Str(JsonElement p,string key)=>p.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!:"";

        /// <summary>
        /// Accepts arrays of at most 1000 items that are all strings. A null element or any other
        /// shape throws ArgumentException, which ends in an error reply.
        /// </summary>
        private static string[] Strings(JsonElement value) =>value.ValueKind is JsonValueKind.Array&&value.GetArrayLength()<=1000
            ?value.EnumerateArray().Select(v=>v.GetString()??throw new ArgumentException("列表必须是字符串")).ToArray():throw new ArgumentException("需要字符串数组");
        private static bool Bool(JsonElement value)=>value.ValueKind is JsonValueKind.True or JsonValueKind.False?value.GetBoolean():throw new ArgumentException("需要布尔值");
        /// <summary>
        /// Builds one field descriptor. A null value is shown as an em dash, and status is added
        /// only when given. A NaN or infinite progress is dropped; any other value is clamped to
        /// 0..1, so 1.4 becomes 1.
        /// </summary>
        private static object Field(string key,string label,object value,string kind="text",object? options=null,string? hint=null,string? status=null,double? progress=null)
        {var item=new Dictionary<string,object?>{["key"]=key,["label"]=label,["value"]=value??"—",["kind"]=kind,["options"]=options,["hint"]=hint};if(status is not null)item["status"]=status;if(progress is { } fraction&&double.IsFinite(fraction))item["progress"]=Math.Clamp(fraction,0,1);return item;}
        /// <summary>
        /// Action descriptor. The enabled flag is included only when a value is passed.
        /// </summary>
        private static object Action(string op,string label,string? confirm=null,bool? enabled=null)
        {var item=new Dictionary<string,object?>{["op"]=op,["label"]=label,["confirm"]=confirm};if(enabled is not null)item["enabled"]=enabled;return item;}
        /// <summary>
        /// A non-finite download progress reads as 0, and other values are clamped, so 1.5 yields
        /// 1.
        /// </summary>
        private static double DownloadFraction(UpdateCheckService update)=>!double.IsFinite(update.DownloadProgress)?0:Math.Clamp(update.DownloadProgress,0,1);
        /// <summary>
        /// Formats the fraction as a whole percent: 0.437 becomes 43.7, which the 0 format rounds
        /// to 44%.
        /// </summary>
        private static string DownloadPercent(UpdateCheckService update)=>$"{DownloadFraction(update)*100:0}%";
        /// <summary>
        /// Row descriptor. A null actions argument becomes an empty array.
        /// </summary>
        private static object Row(string id,string title,string detail,object[]? actions=null,IReadOnlyList<string>? scopes=null,string? label=null)
            =>new{id,title,detail,actions=actions??Array.Empty<object>(),capabilityScopes=scopes,label};
        /// <summary>
        /// Concurrency token for patches and browser.restore. The raw text combines revision
        /// counters with current values, is prefixed with the epoch and section, and is hashed with
        /// SHA-256 to upper-case hex. Sections other than general and integrations use a fixed raw
        /// value, so their token changes only with the epoch.
        /// </summary>
        private string Revision(string section)
        {var raw=section switch
        {
            "general" => _config.GeneralSettingsRevision+":"+new
            {
                // The anonymous object's generated ToString lists each property with its value, so
                // a change to theme, voice or webChat alters the hash even when the revision
                // counter stays the same.
                theme=ThemeManager.Shared.Mode.ToString(),
                voice=VoiceCatalog.Selected(_config),
                webChat=_config.WebChatNativeFallback
            }.ToString(),
            "integrations" => _config.IntegrationSettingsRevision+":"+_state.AuthorizedAppsRevision+":"+
                string.Join("|",BrowserBridgeService.Shared.ExtensionIds)+";"+string.Join("|",_state.AuthorizedApps.OrderBy(x=>x)),
            _ => "readonly"
        };return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{_epoch}:{section}:{raw}")));}
        /// <summary>
        /// Entry point for every page message. Validation failures and thrown exceptions end in an
        /// error settings.result, but only while the request's epoch and session are still current.
        /// Close, suspend and stale reads end with no reply.
        /// </summary>
        public async Task HandleAsync(string type,JsonElement p)
        {
            // A request id longer than 160 characters is dropped before any reply.
            var requestId=Str(p,"requestId");if(requestId.Length>160)return;
            // The epoch is captured once here, and every later check compares against this copy.
            // An absent section falls back to the last section the page subscribed to or read.
            var session=Str(p,"pageSessionId");var epoch=_epoch;var section=Str(p,"section");if(section.Length==0)section=_section;
            try
            {
                if(!_active||!_state.IsAuthenticated)throw new InvalidOperationException("设置会话已关闭或尚未登录");
                // schemaVersion must be present and equal to 1. A non-numeric value makes GetInt32
                // throw, which also ends in an error reply.
                if(!p.TryGetProperty("schemaVersion",out var v)||v.GetInt32()!=1)throw new InvalidOperationException("不兼容的设置版本");
                if(!new[]{"general","integrations","diagnostics","logs","about"}.Contains(section))throw new ArgumentException("未知设置分类");
                // A subscribe without pageSessionId starts a new page session and cancels any
                // earlier subscription. Every other message must carry the current session, host
                // id and epoch string.
                bool newFrame=type=="settings.subscribe"&&session.Length==0;
                if(newFrame){session=_session=Guid.NewGuid().ToString("N");_subscription="";_timer.Stop();}
                else if(session!=_session||Str(p,"hostInstanceId")!=_host||Str(p,"contextEpoch")!=epoch.ToString())throw new InvalidOperationException("设置身份或页面会话已过期，请重新载入");
                // Close and suspend are handled before the requestId and replay checks, and they
                // get no reply.
                if(type=="settings.close"||type=="settings.suspend"){Suspend();if(type=="settings.close")CloseRequested?.Invoke();return;}
                if(requestId.Length==0)throw new ArgumentException("缺少 requestId");
                // The replay key is scoped to the session. A repeated requestId is rejected rather
                // than run again, and the error text asks the page to refresh and check the
                // outcome.
                var replay=session+":"+requestId;if(!_seen.Add(replay))throw new InvalidOperationException("重复请求已拒绝，请刷新核对操作结果");
                // Keeps the replay set bounded. Once 129 distinct keys have arrived, the oldest is
                // evicted and would be accepted again.
                _seenOrder.Enqueue(replay);if(_seenOrder.Count>128)_seen.Remove(_seenOrder.Dequeue());
                // Only a matching subscription id stops pushes. A mismatched id still gets a
                // success reply.
                if(type=="settings.unsubscribe"){if(Str(p,"subscriptionId")==_subscription){_subscription="";_timer.Stop();}await ReplyAsync(requestId,epoch,session,true,status:"succeeded");return;}
                if(type=="settings.subscribe"||type=="settings.get")
                {
                    // A stale subscribe or get is dropped with no reply.
                    if(!Current(epoch,session))return;
                    // Tracing is opt-in per request. When loadingTrace is true, the requestId
                    // becomes the trace id; otherwise TraceLoading does nothing.
                    var traceId=p.TryGetProperty("loadingTrace",out var trace)&&trace.ValueKind==JsonValueKind.True?requestId:null;
                    var watch=Stopwatch.StartNew();TraceLoading(traceId,section,"host.request","start",0,epoch,session);
                    // A subscribe issues a new subscription id and resets the sequence. A get only
                    // changes the current section.
                    try{if(newFrame)TraceLoading(traceId,section,"host.open_to_handshake","ok",_loadingWatch.ElapsedMilliseconds,epoch,session);_section=section;if(type=="settings.subscribe"){_subscription=Guid.NewGuid().ToString("N");_sequence=0;}
                    // The reply snapshot is also serialized into _lastSnapshot, so the first timer
                    // tick does not resend the same content.
                    var snapshot=await TimedReadAsync("host.snapshot",section,traceId,epoch,session,()=>Task.FromResult<object>(Snapshot(section)));_lastSnapshot=JsonSerializer.Serialize(snapshot,JsonOptions);
                    await TimedReadAsync("host.reply",section,traceId,epoch,session,async()=>{await ReplyAsync(requestId,epoch,session,true,snapshot:snapshot);return true;});
                    TraceLoading(traceId,section,"host.request","ok",watch.ElapsedMilliseconds,epoch,session);
                    // Ready fires after the reply for each subscribe that is still current.
                    if(type=="settings.subscribe"&&Current(epoch,session))Ready?.Invoke();
                    // The background refresh is not awaited. The page gets the cached snapshot
                    // immediately, and the refreshed one arrives later through a push.
                    if(Current(epoch,session)&&_subscription.Length>0)_timer.Start();if(Current(epoch,session))RefreshReadAsync(section,epoch,session,_subscription,traceId);return;}
                    catch{TraceLoading(traceId,section,"host.request","error",watch.ElapsedMilliseconds,epoch,session);throw;}
                }
                if(type!="settings.patch"&&type!="settings.action")throw new ArgumentException("未知设置消息");
                // Single-flight guard for writes. A second patch or action while one is running is
                // rejected, and finally clears the flag on every exit path.
                if(_busy)throw new InvalidOperationException("已有设置操作进行中，请稍候再刷新");_busy=true;string message="操作已完成";string? secret=null;string? operationId=null;string status="succeeded";
                JsonElement args=default;(string message,string? secret) result=default;
                try
                {
                    // A patch requires the page's expectedRevision to equal the current Revision,
                    // so a value changed through another entry point since the page's snapshot is
                    // not overwritten.
                    if(type=="settings.patch")
                    {if(Str(p,"expectedRevision")!=Revision(section))throw new InvalidOperationException("设置已在其他入口修改，请重新载入后再保存");Patch(section,p.GetProperty("values"));}
                    else
                    {var op=Str(p,"op");args=p.GetProperty("args");if(args.ValueKind!=JsonValueKind.Object)throw new ArgumentException("操作参数必须是对象");
                        // The op must appear in the section's list in Allowed.
                        if(!Allowed(section,op))throw new ArgumentException("此分类不允许该操作");
                        // browser.restore overwrites the extension ids, so it carries the same
                        // revision check as a patch.
                        if(op=="browser.restore"&&Str(p,"expectedRevision")!=Revision(section))throw new InvalidOperationException("浏览器配置已被其他入口修改，请重新载入后操作");
                        // Records a running operation before executing it. update.* ops reply as
                        // accepted and stay running for Snapshot to settle, while the
                        // export-cancel message maps to cancelled. Results and failures are
                        // recorded only if the epoch has not changed. A failure marks the
                        // operation unknown, and the exception is rethrown so the outer catch
                        // sends the error reply.
                        _operations[section]="正在处理，请稍候";var operation=new Operation{Op=op,Section=section};operationId=operation.OperationId;_operationHistory.Add(operation);if(_operationHistory.Count>32)_operationHistory.RemoveAt(0);try{result=await ExecuteAsync(op,args,epoch,session,operation);message=result.message;secret=result.secret;status=op.StartsWith("update.",StringComparison.Ordinal)?"accepted":message=="已取消导出"?"cancelled":"succeeded";if(epoch==_epoch){_operations[section]=message;operation.State=status=="accepted"?"running":status;operation.Message=message;}}catch(Exception execution){if(epoch==_epoch){if(op=="diagnostics.export"||op=="diagnostics.upload"){_diagFailed=true;_diagResult="操作失败："+execution.Message;}_operations[section]="操作失败或结果未知，请刷新核对；不要自动重发";operation.State="unknown";operation.Message=_operations[section];}throw;}}
                    // The success reply carries a fresh snapshot of the section and any secret the
                    // operation returned.
                    if(Current(epoch,session))await ReplyAsync(requestId,epoch,session,true,message:message,snapshot:Snapshot(section),secret:secret,operationId:operationId,status:status);
                }
                finally{_busy=false;}
            }
            catch(Exception e){if(Current(epoch,session))await ReplyAsync(requestId,epoch,session,false,e.Message);}
        }
        /// <summary>
        /// An unknown section or op returns false, which HandleAsync turns into an error reply.
        /// </summary>
        private static bool Allowed(string section,string op)
        {switch(section){case"general":return new[]{"config.refresh","voice.preview","voice.stop","feishu.authorize","account.logout","account.switch","persona.open","config.open"}.Contains(op);case"integrations":return new[]{"apps.edit","browser.store","browser.restore"}.Contains(op);case"diagnostics":return new[]{"diagnostics.refresh","diagnostics.export","diagnostics.upload","diagnostics.open","logs.open"}.Contains(op);case"logs":return new[]{"logs.toggle","logs.refresh","logs.clear","logs.open"}.Contains(op);case"about":return new[]{"update.check","update.install"}.Contains(op);default:return false;}}
        /// <summary>
        /// Exactly one property is allowed per patch. The section and property name together select
        /// the handler, and any other pair throws.
        /// </summary>
        private void Patch(string section,JsonElement values)
        {if(values.ValueKind!=JsonValueKind.Object||values.EnumerateObject().Count()!=1)throw new ArgumentException("每次只允许保存一个设置字段");var e=values.EnumerateObject().Single();
            switch(section,e.Name)
            {
                // Persists the mode string and applies it to the shared theme manager. The
                // validation above leaves auto as the only value reaching the switch default.
                case("general","theme"):{var raw=e.Value.GetString();if(raw is null||!new[]{"auto","light","dark"}.Contains(raw))throw new ArgumentException("未知外观模式");_config.ThemeMode=raw;ThemeManager.Shared.Mode=raw switch{"dark"=>ThemeManager.ThemeMode.Dark,"light"=>ThemeManager.ThemeMode.Light,_=>ThemeManager.ThemeMode.Auto};break;}
                // Rejects ids that are not in VoiceCatalog, saves the speaker and plays a short
                // sample owned by this adapter, so Suspend and voice.stop can cancel it.
                case("general","voice"):{var voice=e.Value.GetString();if(!VoiceCatalog.Options.Any(v=>v.Id==voice))throw new ArgumentException("未知音色");_config.Set("voiceMode.speaker",voice);_voice?.Speak("你好，我是你的语音助手。",voice,owner:this);break;}
                // The page's toggle means use the new web chat, so the stored fallback flag is set
                // to its inverse.
                case("general","webChat"):_config.WebChatNativeFallback=!Bool(e.Value);break;
                // Splits on CR, LF, comma, space and tab and removes duplicates, so a value
                // listing the same id twice on separate lines keeps one copy. More than 30 ids, or
                // any id failing IsValidExtensionId, rejects the whole list. An empty string
                // yields an empty list.
                case("integrations","extensionIds"):{var raw=e.Value.GetString();var ids=(raw??"").Split(new[]{'\r','\n',',',' ','\t'},StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();if(ids.Length>30||ids.Any(id=>!BrowserBridgeService.IsValidExtensionId(id)))throw new ArgumentException("扩展 ID 必须是 32 位 a-p 字符，最多 30 个");UpdateBrowserIds(ids);break;}
                // Every entry is validated before anything changes: length 1 to 260, with no
                // slash, backslash or line break. The whole authorized set is then replaced.
                case("integrations","authorizedApps"):{var apps=Strings(e.Value);if(apps.Any(a=>a.Length is 0 or>260||a.IndexOfAny(new[]{'/','\\','\n','\r'})>=0))throw new ArgumentException("非法应用标识");_state.ClearAuthorizedApps();foreach(var app in apps.Distinct())_state.AuthorizeApp(app);break;}
                default:throw new ArgumentException("该设置不支持修改");
            }
        }
        /// <summary>
        /// Compares the integration revision before and after the update so the error text can say
        /// whether the ids were saved before registration failed. A LastError left after a call
        /// that did not throw is also raised as IOException.
        /// </summary>
        private void UpdateBrowserIds(IList<string> ids)
        {
            var before=_config.IntegrationSettingsRevision;
            try{BrowserBridgeService.Shared.UpdateExtensionIds(ids);}
            catch(Exception ex){throw new IOException((_config.IntegrationSettingsRevision!=before?"扩展 ID 已保存，但注册或启用失败：":"扩展 ID 保存失败：")+ex.Message,ex);}
            if(!string.IsNullOrEmpty(BrowserBridgeService.Shared.LastError))throw new IOException("扩展 ID 已保存，但启用失败："+BrowserBridgeService.Shared.LastError);
        }

        /// <summary>
        /// Emits a loading trace only for opted-in requests that are still current. The send is not
        /// awaited, so tracing does not delay the request.
        /// </summary>
        private void TraceLoading(string? requestId,string section,string stage,string phase,long durationMs,long epoch,string session)
        {
            if(requestId is null||!Current(epoch,session))return;
            _ = EmitLoadingTraceAsync(new{schemaVersion=1,hostInstanceId=_host,pageSessionId=session,contextEpoch=epoch.ToString(),requestId,section,stage,phase,durationMs});
        }

        private async Task EmitLoadingTraceAsync(object payload)
        {
            // Send failures are swallowed so that tracing cannot fail a request.
            try{if(Send is not null)await Send("settings.trace",payload);}catch{}
        }

        /// <summary>
        /// Wraps one stage with a start trace and an ok or error trace carrying the elapsed
        /// milliseconds. Exceptions are rethrown unchanged.
        /// </summary>
        private async Task<T> TimedReadAsync<T>(string stage,string section,string? requestId,long epoch,string session,Func<Task<T>> read)
        {
            var watch=Stopwatch.StartNew();TraceLoading(requestId,section,stage,"start",0,epoch,session);
            try{var result=await read();TraceLoading(requestId,section,stage,"ok",watch.ElapsedMilliseconds,epoch,session);return result;}
            catch{TraceLoading(requestId,section,stage,"error",watch.ElapsedMilliseconds,epoch,session);throw;}
        }

        private async Task RefreshReadAsync(string section,long epoch,string session,string subscription,string? traceId)
        {
            // Coalesces refreshes: a second call for the same epoch, session and section while one
            // is running returns at once. The key is removed in finally.
            var key=$"{epoch}:{session}:{section}";if(!_refreshing.Add(key))return;
            try{await RefreshReadCoreAsync(section,epoch,session,subscription,traceId);}
            finally{_refreshing.Remove(key);}
        }

        /// <summary>
        /// Stores a refresh failure per section instead of throwing. The result is then pushed only
        /// if the subscription that asked for it is still the live one.
        /// </summary>
        private async Task RefreshReadCoreAsync(string section,long epoch,string session,string subscription,string? traceId)
        {
            try
            {
                await TimedReadAsync("host.refresh",section,traceId,epoch,session,async()=>{await RefreshAsync(section,epoch,session,traceId);return true;});
                if(Current(epoch,session))_refreshErrors.Remove(section);
            }
            catch(Exception ex){if(Current(epoch,session))_refreshErrors[section]="模块数据更新失败："+ex.Message;}
            if(!Current(epoch,session)||_subscription!=subscription||subscription.Length==0)return;
            // For the section the page is showing, PublishAsync handles change detection. For any
            // other section the snapshot is pushed directly, without updating _lastSnapshot.
            if(_section==section)await PublishAsync();
            else if(Send is not null)
            {
                try
                {
                    await Send("settings.changed",new
                    {
                        schemaVersion=1,
                        hostInstanceId=_host,
                        pageSessionId=_session,
                        contextEpoch=_epoch.ToString(),
                        subscriptionId=_subscription,
                        sequence=++_sequence,
                        snapshot=Snapshot(section)
                    });
                }catch{}
            }
        }
        /// <summary>
        /// Loads the slow remote or system data a section needs. Each result is stored only if the
        /// context is still current when it arrives.
        /// </summary>
        private async Task RefreshAsync(string section,long epoch,string session,string? traceId=null)
        {
            // A failed queue-count fetch stores null, which the diagnostics section shows as
            // unknown.
            if(section=="diagnostics"){int? q=null;try{q=await TimedReadAsync("host.queue",section,traceId,epoch,session,()=>_api.FetchQueuedTaskCountAsync(true));}catch{}if(Current(epoch,session))_queued=q;}
            // Process enumeration runs on the thread pool, off the dispatcher.
            if(section=="integrations"){var apps=await TimedReadAsync("host.apps",section,traceId,epoch,session,()=>Task.Run(RunningApps));if(Current(epoch,session))_apps=apps;}
            if(section=="general")
            {
                try
                {
                    // The authorization status is fetched first and the tenant list only after it
                    // succeeds. A failure in either sets _feishuError and keeps the previous
                    // tenant list.
                    var authorization=await TimedReadAsync("host.feishu",section,traceId,epoch,session,()=>_api.FetchFeishuAuthStatusAsync());
                    var (authorized,available)=authorization;
                    // FeishuAuthChecked moves the field out of its checking state and lets the
                    // snapshot offer the authorize action.
                    if(!Current(epoch,session))return;_state.FeishuAuthorized=authorized;_state.FeishuAvailable=available;_state.FeishuAuthChecked=true;_feishuError="";
                    var data=await TimedReadAsync("host.tenants",section,traceId,epoch,session,()=>_api.FetchTenantListAsync());
                    if(!Current(epoch,session))return;
                    _tenants=data.Select(t=>(t.code,t.name)).ToList();
                }catch(Exception e){if(Current(epoch,session))_feishuError="授权状态查询失败："+e.Message;}
            }
        }
        /// <summary>
        /// Runs one allowed op and returns the user message plus an optional secret. Ops that break
        /// out of the switch share the generic completion message.
        /// </summary>
        private async Task<(string message,string? secret)> ExecuteAsync(string op,JsonElement args,long epoch,string session,Operation operation)
        {
            // Only account.switch reads the id argument.
            var id=Str(args,"id");
            switch(op)
            {
                // Compares the config fingerprint before and after the fetch to report whether
                // anything changed. If the context changed during the fetch, it returns without
                // storing the config.
                case"config.refresh":{var before=_state.FeatureConfig.Fingerprint;var(config,success)=await _api.TryFetchFeatureConfigAsync(_config.TenantCode??"");if(!Current(epoch,session))return("设置上下文已改变",null);if(!success)throw new IOException("拉取功能配置失败");_state.FeatureConfig=config;return(before==config.Fingerprint?"已是最新":"配置已更新",null);}
                case"voice.preview":if(_voice is null)throw new InvalidOperationException("语音服务尚未就绪");_voice.Speak("你好，我是你的语音助手。",VoiceCatalog.Selected(_config),owner:this);break;
                case"voice.stop":_voice?.CancelSpeakOwnedBy(this);break;
                // Rereads the general section after the auth flow so the reply snapshot shows the
                // new status.
                case"feishu.authorize":if(!_state.FeishuAvailable)throw new InvalidOperationException("当前团队未接入飞书");await _oauth.StartAuthFlowAsync(_config.TenantCode);if(Current(epoch,session))await RefreshAsync("general",epoch,session);break;
                case"account.logout":_oauth.Logout();break;case"persona.open":UnderstandingRequested?.Invoke();break;
                // FirstOrDefault on the tuple list returns a default tuple with a null id when
                // nothing matches, and IsNullOrEmpty catches that.
                case"account.switch":{var tenant=_tenants.FirstOrDefault(t=>t.id==id);if(string.IsNullOrEmpty(tenant.id))throw new ArgumentException("企业不在当前账号清单内，请刷新");await _switchTenant(tenant.id,tenant.name);break;}
                case"config.open":OpenFixed(AppDir);break;
                case"browser.store":OpenFixed("https://chromewebstore.google.com/detail/gnbioahlgkooomeeaglcoabkfnibdjof");break;
                // Restores the fixed default id through the same path as a patch, including its
                // error handling.
                case"browser.restore":UpdateBrowserIds(new[]{"gnbioahlgkooomeeaglcoabkfnibdjof"});break;
                case"apps.edit":AppsEditRequested?.Invoke();break;
                // Captures a new health snapshot, then rereads the queue count for the reply.
                case"diagnostics.refresh":if(_health is null)throw new InvalidOperationException("健康检查服务尚未就绪");await _health.CaptureAsync("settings");if(Current(epoch,session))await RefreshAsync("diagnostics",epoch,session);break;
                case"diagnostics.export":
                    if(_bundle is null)throw new InvalidOperationException("诊断包服务尚未就绪");_diagFailed=false;_diagExportPath="";
                    var dialog=new SaveFileDialog{FileName=$"syneren-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",Filter="Zip 文件 (*.zip)|*.zip",DefaultExt=".zip"};
                    // The cancel text returned here is the exact string HandleAsync compares to
                    // report the cancelled status, so the two must stay identical.
                    if(dialog.ShowDialog()!=true){_diagResult="已取消导出";return(_diagResult,null);}
                    // The export path is stored only if the identity did not change while the
                    // bundle was written.
                    var exported=await _bundle.ExportAsync(dialog.FileName);if(epoch==_epoch){_diagExportPath=exported.ZipPath;_diagResult="已导出："+_diagExportPath;}return(_diagResult,null);
                case"diagnostics.upload":
                    if(_upload is null)throw new InvalidOperationException("上报服务尚未就绪");_diagFailed=false;_diagUploadLogId="";
                    // Stage reports update both the operation message and the section notice, for
                    // as long as the epoch is unchanged.
                    var progress=new Progress<string>(stage=>{if(epoch==_epoch){operation.Message=stage;_operations["diagnostics"]=stage;}});
                    // contextValid lets the upload see whether the identity has changed. A failed
                    // result becomes an IOException, so the operation is marked unknown.
                    var upload=await _upload.UploadBundleAsync(progress:progress,contextValid:()=>epoch==_epoch);if(!upload.Ok)throw new IOException(upload.ErrorMessage!);
                    // Prefers LogId, then ObjectKey. When neither is returned, the result says the
                    // server returned no identifier.
                    if(epoch==_epoch){_diagUploadLogId=upload.LogId??upload.ObjectKey??"";_diagResult=_diagUploadLogId.Length>0?"上报 ID："+_diagUploadLogId:"上报成功（服务端未返回标识）";}return(_diagResult,null);
                case"diagnostics.open":OpenFixed(Path.Combine(AppDir,"diagnostics"));break;
                // logs.refresh forces the tail to be shown, and the reply snapshot rereads it.
                case"logs.open":OpenFixed(AppDir);break;case"logs.toggle":_logsExpanded=!_logsExpanded;break;case"logs.refresh":_logsExpanded=true;break;
                // Truncates the current month's log file to empty.
                case"logs.clear":await File.WriteAllTextAsync(MainLogPath,"");break;
                case"update.check":
                    if(_update is null)throw new InvalidOperationException("更新服务尚未就绪");
                    // Rejected while any update step is running. The check runs in the background,
                    // and its outcome reaches the page through later snapshots.
                    if(_update.IsChecking||_update.IsDownloading||_update.InstallBusy)throw new InvalidOperationException("更新正在处理，请等待当前操作完成");
                    _update.CheckForUpdates();return("已发起检查，下载状态将在此页更新",null);
                case"update.install":
                    if(_update is null||!_update.UpdateReady||_update.InstallBusy||_update.IsChecking||_update.IsDownloading)
                        throw new InvalidOperationException("更新包尚未就绪或正在复核");
                    // Starts the install and returns at once. Progress shows up through
                    // InstallBusy and UpdateError in later snapshots.
                    _update.InstallUpdate(true);return("正在复核安装包，请等待客户端结果",null);
                default:throw new ArgumentException("不支持的操作");
            }
            return("操作已完成",null);
        }
        private static void OpenFixed(string target){if(!target.StartsWith("https://",StringComparison.Ordinal))Directory.CreateDirectory(target);Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}
        /// <summary>
        /// The file name comes from the current year and month, so a new file is used once the
        /// month rolls over.
        /// </summary>
        private static string MainLogPath=>Path.Combine(AppDir,$"app_{DateTime.Now:yyyyMM}.log");
        /// <summary>
        /// Builds the full page model for one section and also changes state. Running update
        /// operations are settled against the update service first, so every snapshot, timer ticks
        /// included, moves their state forward.
        /// </summary>
        private object Snapshot(string section)
        {
            if(_update is not null)
                foreach(var operation in _operationHistory.Where(o=>o.State=="running"&&o.Op.StartsWith("update.",StringComparison.Ordinal)))
                {
                    // An update error fails every running update op. A check succeeds once neither
                    // checking nor downloading is in progress. Otherwise only the message follows
                    // download or install progress.
                    if(_update.UpdateError is not null){operation.State="failed";operation.Message=_update.UpdateError;}
                    else if(operation.Op=="update.check"&&!_update.IsChecking&&!_update.IsDownloading){operation.State="succeeded";operation.Message=_update.UpdateReady?"更新包已就绪":"检查已结束";}
                    else operation.Message=_update.IsDownloading?"下载中："+DownloadPercent(_update):operation.Op=="update.install"?"正在复核安装包或启动安装器":"正在检查更新";
                    // Only the newest operation of the section updates its notice, so an older
                    // running op cannot overwrite a newer result.
                    if(_operationHistory.LastOrDefault(o=>o.Section==operation.Section)==operation)_operations[operation.Section]=operation.Message;
                }
            var basic=new List<object>();var actions=new List<object>();var rows=new List<object>();var notices=new List<string>();
            if(_refreshErrors.TryGetValue(section,out var refreshError))notices.Add(refreshError);
            // A live WebSocket or a ready remote service counts as connected, an error status as
            // disconnected, and anything else as still checking.
            var connection=_state.IsWebSocketConnected||_state.RemoteServiceStatus==ServiceStatus.Ready?"已连接":_state.RemoteServiceStatus==ServiceStatus.Error?"未连接":"检查中";
            object[]? apps=null;
            switch(section)
            {
                case"general":
                    basic.Add(Field("connection","云端连接",connection));
                    basic.Add(Field("theme","外观",ThemeManager.Shared.Mode.ToString().ToLowerInvariant(),"select",new[]{new{value="auto",label="跟随系统"},new{value="light",label="浅色"},new{value="dark",label="深色"}}));
                    basic.Add(Field("appearance","当前实际外观",ThemeManager.Shared.IsDarkMode?"深色":"浅色"));
                    basic.Add(Field("voice","朗读音色",VoiceCatalog.Selected(_config),"select",VoiceCatalog.Options.Select(v=>new{value=v.Id,label=v.Name})));
                    basic.Add(Field("user","用户名",_state.UserName));basic.Add(Field("unionId","用户 UnionID",_state.UserUnionId));basic.Add(Field("deviceId","设备 ID",_state.DeviceId));basic.Add(Field("tenant","当前企业",_config.TenantName+"（"+_config.TenantCode+"）"));basic.Add(Field("configPath","配置目录",AppDir));
                    // Precedence runs from refresh error, to not yet checked, to unavailable for
                    // the team, and then to authorized or not.
                    basic.Add(Field("feishu","飞书授权",_feishuError.Length>0?_feishuError:!_state.FeishuAuthChecked?"检查中":!_state.FeishuAvailable?"当前团队未接入飞书":_state.FeishuAuthorized?"已授权":"未授权"));
                    basic.Add(Field("webChat","使用新版网页聊天",!_config.WebChatNativeFallback,"toggle"));
                    actions.Add(Action("config.refresh","拉取最新配置"));actions.Add(Action("config.open","打开配置目录"));
                    if(_voice is not null){actions.Add(Action("voice.preview","试听音色"));actions.Add(Action("voice.stop","停止试听"));}
                    if(_state.FeishuAuthChecked&&_state.FeishuAvailable)actions.Add(Action("feishu.authorize",_state.FeishuAuthorized?"重新授权飞书":"授权飞书"));actions.Add(Action("account.logout","退出登录","确定退出登录？退出后需要重新登录。"));
                    // Offers every known tenant except the current one as a switch target, each
                    // behind a confirmation prompt.
                    foreach(var t in _tenants.Where(t=>t.id!=_config.TenantCode))rows.Add(Row(t.id,t.name,"可切换企业",new object[]{Action("account.switch","切换企业","切换到「"+t.name+"」？")}));break;
                case"integrations":
                    var bridge=BrowserBridgeService.Shared;basic.Add(Field("browser","Chrome 扩展",bridge.ExtensionConnected?"已连接 · "+string.Join("、",bridge.EffectiveActions):(bridge.ExtensionIds.Count==0?"扩展 ID 已清空，已停用":"已配置但未连接，请安装或重新加载扩展")));
                    basic.Add(Field("extensionIds","扩展 ID",string.Join("\n",bridge.ExtensionIds),"multiline",null,"一行一个。清空后移除 Native Messaging 注册并停用；保存不表示已经连接。"));
                    basic.Add(Field("authorizedApps","允许操控的应用",_state.AuthorizedApps.ToArray(),"multiline",null,"空集合表示允许全部；仅会话内生效，重启重置。"));
                    if(!string.IsNullOrEmpty(bridge.LastError))notices.Add(bridge.LastError);
                    actions.Add(Action("browser.store","打开 Chrome 商店安装扩展"));actions.Add(Action("browser.restore","恢复默认扩展 ID","恢复默认扩展 ID 并重新注册？"));actions.Add(Action("apps.edit","管理应用白名单"));apps=_apps;break;
                case"diagnostics":
                    basic.Add(Field("queue","本设备待执行",_queued?.ToString()??"未知 / 尚未查询成功"));basic.Add(Field("diagId","诊断 ID",DiagnosticContextService.Shared.InstallId));basic.Add(Field("remote","远端服务",connection));basic.Add(Field("local","本地服务",_state.LocalServiceStatus==ServiceStatus.Ready?"正常":_state.LocalServiceStatus==ServiceStatus.Error?"异常":"检查中"));
                    if(_diagResult.Length>0)basic.Add(Field("result","最近诊断操作",_diagResult,status:_diagFailed?"error":null));
                    if(_diagUploadLogId.Length>0)basic.Add(Field("uploadLogId","最近成功上报的日志 ID",_diagUploadLogId));
                    if(_diagExportPath.Length>0)basic.Add(Field("exportPath","最近导出的诊断包",_diagExportPath));
                    if(_health is not null)actions.Add(Action("diagnostics.refresh","刷新健康检查"));if(_bundle is not null)actions.Add(Action("diagnostics.export","导出诊断包"));if(_upload is not null)actions.Add(Action("diagnostics.upload","打包并上报","将脱敏诊断包上传用于排查问题？"));
                    actions.Add(Action("diagnostics.open","打开诊断目录"));actions.Add(Action("logs.open","打开日志目录"));
                    // Reads the incident file on each snapshot. It keeps error and critical
                    // records, takes the last five in file order and reverses them. A read or
                    // parse failure becomes a notice instead of failing the snapshot.
                    try{var file=Path.Combine(AppDir,"diagnostics","recent-incidents.json");if(File.Exists(file))foreach(var i in((JsonSerializer.Deserialize<List<IncidentRecord>>(File.ReadAllText(file))??new())
                        .Where(i=>i.Severity is"error"or"critical").TakeLast(5)).Reverse())
                        rows.Add(Row(i.OccurredAt+i.EventName,SettingsIncidentText.Title(i.EventName),
                        $"{DateTimeOffset.FromUnixTimeSeconds(i.OccurredAt).ToLocalTime()}\n{i.Message}"));
                    }catch(Exception ex){notices.Add("最近故障读取失败："+ex.Message);}break;
                case"logs":
                    basic.Add(Field("path","当前日志文件",MainLogPath));actions.Add(Action("logs.toggle",_logsExpanded?"收起日志":"展开日志"));actions.Add(Action("logs.refresh","刷新日志"));actions.Add(Action("logs.clear","清空当前日志","确定清空当前主日志文件？此操作不可撤销。"));actions.Add(Action("logs.open","打开日志目录"));if(!_logsExpanded)break;
                    // Row ids are the line indexes within the returned tail.
                    try{var lines=File.Exists(MainLogPath)?ReadLogTail(MainLogPath):Array.Empty<string>();notices.Add($"从文件尾部有界读取，展示最近 {lines.Length} 行（最多 500 行）。");for(var i=0;i<lines.Length;i++)rows.Add(Row(i.ToString(),"",lines[i]));}catch(Exception ex){notices.Add("日志读取失败："+ex.Message);}break;
                case"about":
                    basic.Add(Field("version","客户端版本",_update?.CurrentVersion??Assembly.GetExecutingAssembly().GetName().Version?.ToString()));basic.Add(Field("build","客户端构建",BuildInfo.Display));basic.Add(Field("date","编译日期",BuildInfo.BuildDate));
                    if(_update is not null)
                    {
                        // 更新状态用两个独立字段表达：单字段的“A→B”会把
                        // 检查中的目标版本（或下载目标）误显示成已更新版本。
                        if(!string.IsNullOrEmpty(_update.LatestVersion))
                            basic.Add(Field("latestVersion","服务端最新版本",_update.LatestVersion));
                        if(!string.IsNullOrEmpty(_update.DownloadingVersion))
                            basic.Add(Field("downloadingVersion","正在下载的版本",_update.DownloadingVersion));
                        if(!string.IsNullOrEmpty(_update.StagedVersion))
                            basic.Add(Field("stagedVersion","本机已暂存的版本",_update.StagedVersion));
                        var hasError=!string.IsNullOrEmpty(_update.UpdateError);
                        var busy=_update.InstallBusy||_update.IsChecking||_update.IsDownloading;
                        // The first state that is true wins: installing, checking, downloading,
                        // error, ready, available, then up to date.
                        var updateStatus=_update.InstallBusy?_update.InstallButtonTitle("安装并重启"):
                            _update.IsChecking?"检查更新中…":
                            _update.IsDownloading?"正在下载 "+_update.DownloadingVersion+" · "+DownloadPercent(_update):
                            hasError?"更新失败："+_update.UpdateError!:
                            _update.UpdateReady?"新版 v"+_update.StagedVersion+" 已就绪":
                            _update.UpdateAvailable?"发现新版本 "+_update.LatestVersion+"，等待下载":
                            "已是最新版本";
                        // busy takes precedence over error, so a retry in progress is not shown as
                        // failed.
                        basic.Add(Field("update","更新状态",updateStatus,status:busy?"busy":hasError?"error":"ok"));
                        if(_update.IsDownloading)
                            basic.Add(Field("updateProgress","下载进度",DownloadPercent(_update),progress:DownloadFraction(_update)));
                        // 服务端元数据解析/校验失败与本机预检失败、启动安装器
                        // 失败是两类事实：前者渲染专用通知而非遗留错误。
                        if(_update.RevalidateNotice is not null)notices.Add(_update.RevalidateNotice);
                        if(_update.UpdateError is not null)notices.Add(_update.UpdateError);
                        // 失败/过期后必须可重新检查，
                        // 否则客户端只能重启才能恢复。忙碌时直接禁用按钮：
                        // 否则重复点击只会被服务当成关键的进行中操作。
                        actions.Add(Action("update.check",hasError?"重试检查更新":"检查更新",enabled:!busy));
                        // Install is offered only once a package is staged, and it is disabled
                        // while any update step is running.
                        if(_update.UpdateReady)actions.Add(Action("update.install",_update.InstallButtonTitle("立即安装并重启"),"安装前客户端将重新复核版本，确认安装并重启？",!busy));
                        if(!string.IsNullOrWhiteSpace(_update.ReleaseNotes))rows.Add(Row("release-notes","更新说明",_update.ReleaseNotes));
                    }break;
            }
            // The latest operation message is appended last, after any refresh or read errors.
            if(_operations.TryGetValue(section,out var lastOperation))notices.Add("最近操作："+lastOperation);
            // Carries the identity triple and a fresh revision for the page to echo back. The
            // about badge shows while an update is available or ready.
            return new{schemaVersion=1,hostInstanceId=_host,pageSessionId=_session,contextEpoch=_epoch.ToString(),section,revision=Revision(section),basic,actions,rows,notices,apps=apps,operations=_operationHistory.Where(o=>o.Section==section).ToArray(),navigationBadges=_update is not null&&(_update.UpdateAvailable||_update.UpdateReady)?new[]{"about"}:Array.Empty<string>(),disabledSections=_state.FeatureConfig.IsEnabled("tab_whale_tasks")?new[]{"schedules"}:Array.Empty<string>()};
        }
        /// <summary>
        /// Reads at most the last 512 KiB: for a 2 MiB file, reading starts at 2097152 - 524288 =
        /// 1572864. When it starts mid-file, the first line, which may be partial, is discarded.
        /// Shared read, write and delete access leaves other writers of the log unblocked. Returns
        /// at most the last 500 lines with carriage returns trimmed.
        /// </summary>
        private static string[] ReadLogTail(string path)
        {
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
            var start=Math.Max(0,stream.Length-512*1024);stream.Seek(start,SeekOrigin.Begin);using var reader=new StreamReader(stream,Encoding.UTF8);
            if(start>0)reader.ReadLine();
            return reader.ReadToEnd().Split('\n').TakeLast(2000).TakeLast(500).Select(s=>s.TrimEnd('\r')).ToArray();
        }
        /// <summary>
        /// Lists processes that have a main window and a non-blank title. It skips explorer, names
        /// with the excluded prefix and names containing Helper. Entries are keyed
        /// case-insensitively by process name, so the first title seen wins. Titles over 60
        /// characters are replaced by the process name. Per-process access errors are skipped, and
        /// the result is sorted by display name.
        /// </summary>
        private static object[] RunningApps()
        {var names=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var p in Process.GetProcesses()){using(p){try{var name=p.ProcessName;var title=p.MainWindowTitle;if(p.MainWindowHandle==IntPtr.Zero||string.IsNullOrWhiteSpace(title)||name.Equals("explorer",StringComparison.OrdinalIgnoreCase)||name.StartsWith("syneren",StringComparison.OrdinalIgnoreCase)||name.Contains("Helper",StringComparison.OrdinalIgnoreCase))continue;names.TryAdd(name,title.Length<=60?title:name);}catch{}}}return names.OrderBy(a=>a.Value).Select(a=>(object)new{id=a.Key,name=a.Value}).ToArray();}
        /// <summary>
        /// Used by timer ticks and by refreshes of the shown section. It sends only when the
        /// serialized snapshot differs from the last one, so the sequence advances only on real
        /// changes. Send failures are swallowed.
        /// </summary>
        private async Task PublishAsync()
        {
            if(!_active||_subscription.Length==0)return;
            try{var snapshot=Snapshot(_section);var raw=JsonSerializer.Serialize(snapshot,JsonOptions);if(raw==_lastSnapshot)return;_lastSnapshot=raw;if(Send is not null)await Send("settings.changed",new{schemaVersion=1,hostInstanceId=_host,pageSessionId=_session,contextEpoch=_epoch.ToString(),subscriptionId=_subscription,sequence=++_sequence,snapshot});}catch{}
        }
        /// <summary>
        /// error and message are mutually exclusive depending on ok, and a failed reply always
        /// reports status failed. A secret is also wrapped as JSON in schemaEnvelope. The current
        /// subscription and sequence are echoed without incrementing. Returns a completed task when
        /// Send is null.
        /// </summary>
        private Task ReplyAsync(string requestId,long epoch,string session,bool ok,string? message=null,object? snapshot=null,string? secret=null,string? operationId=null,string status="succeeded")=>Send?.Invoke("settings.result",new{requestId,schemaVersion=1,hostInstanceId=_host,pageSessionId=session,contextEpoch=epoch.ToString(),ok,error=ok?null:message,message=ok?message:null,snapshot,secret,operationId,status=ok?status:"failed",schemaEnvelope=secret is null?null:JsonSerializer.Serialize(new{value=secret}),subscriptionId=_subscription,sequence=_sequence})??Task.CompletedTask;
    }
}
