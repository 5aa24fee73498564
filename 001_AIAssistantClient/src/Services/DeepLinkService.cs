using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace AIAssistantClient.Services;

/// <summary>
/// swork:// 协议 — 可分享链接（元数据与文件内容分道）：
/// - 元数据：swork://chat?text=...   → 打开客户端并把文本预填到输入框（接收方可直接发送）
/// - 文件：  swork://file?path=...   → 携带本机文件路径
///   （path 可在同一 URL 上重复出现以携带多个文件）
/// 单实例转发：新进程若发现已有实例在监听，就把 URL 发给已有实例。
/// </summary>
public static class DeepLinkService
{
    public const string Scheme = "swork";
    /// <summary>
    /// One name serves both the single-instance mutex and the pipe, so a process that finds the
    /// mutex taken knows which pipe to connect to.
    /// </summary>
    private const string PipeName = "AIAssistantClient_DeepLink";

    public static string? GetUrlFromArgs(string[] args)
    {
        foreach (var arg in args)
        {
            // The prefix is tested before trimming, so an argument with leading spaces does not
            // match; the first matching argument wins, and arguments such as --ingest are passed
            // over.
            if (!string.IsNullOrWhiteSpace(arg) && arg.StartsWith("swork://", StringComparison.OrdinalIgnoreCase))
                return arg.Trim();
        }
        return null;
    }

    /// <summary>取出右键「发送给 SWork」/ 其它应用传入的本机路径：--ingest "路径"
    /// （转成 file?path= 链接）。</summary>
    public static string? GetIngestUrlFromArgs(string[] args)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--ingest", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(args[i + 1]))
                return "swork://file?path=" + Uri.EscapeDataString(args[i + 1]);
        }
        return null;
    }

    /// <summary>解析 swork://chat?text=... / swork://file?path=... ；解析失败返回 null。</summary>
    public static (string? text, List<string> paths)? ParseIngest(string url)
    {
        try
        {
            // new Uri throws on malformed input, and the catch turns that into null.
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "file" && action != "chat") return null;
            string? text = null;
            var paths = new List<string>();
            // Empty pieces between & are dropped, and a piece with no = is skipped. Keys are
            // matched undecoded and case-insensitively; only values are decoded.
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                // UnescapeDataString decodes only %XX sequences, so a + in a value stays a plus
                // sign rather than a space.
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]);
                if (k.Equals("text", StringComparison.OrdinalIgnoreCase)) text = v;
                else if (k.Equals("path", StringComparison.OrdinalIgnoreCase) && v.Length > 0) paths.Add(v);
            }
            // A link must carry non-blank text or at least one path; otherwise it is reported as
            // null, just like a parse failure.
            if (string.IsNullOrWhiteSpace(text) && paths.Count == 0) return null;
            return (text, paths);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 swork://ppt?text=主题&amp;style=风格&amp;prefill=1[&amp;outline_ref=&lt;id&gt;#&lt;index&gt;]。
    /// text / style / outline_ref 均可省略。</summary>
    public static (string text, string? style, bool prefill, string? outlineRef)? ParsePptPrefill(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "ppt") return null;
            string? text = null, style = null, outlineRef = null;
            // prefill becomes true only for the exact value 1; a missing key or any other value,
            // such as true, leaves it false.
            bool prefill = false;
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]);
                if (k.Equals("text", StringComparison.OrdinalIgnoreCase)) text = v;
                else if (k.Equals("style", StringComparison.OrdinalIgnoreCase)) style = v;
                else if (k.Equals("prefill", StringComparison.OrdinalIgnoreCase)) prefill = v == "1";
                else if (k.Equals("outline_ref", StringComparison.OrdinalIgnoreCase)) outlineRef = v;
            }
            return (text ?? "", style, prefill, outlineRef);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 swork://data?text=问题&amp;prefill=1：分析提示词预填到 Chat；text 为空返回 null。</summary>
    public static (string text, bool prefill)? ParseDataPrefill(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "data") return null;
            string? text = null;
            bool prefill = false;
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]);
                if (k.Equals("text", StringComparison.OrdinalIgnoreCase)) text = v;
                else if (k.Equals("prefill", StringComparison.OrdinalIgnoreCase)) prefill = v == "1";
            }
            // Blank or missing text returns null, so a caller cannot tell it apart from an invalid
            // URL.
            return string.IsNullOrWhiteSpace(text) ? null : (text!, prefill);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 swork://reportAuth?p=...，返回 p 参数。</summary>
    public static string? ParseReportAuth(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            // The action is lower-cased first, so the camel-case reportAuth in a link matches this
            // lower-case literal.
            if (action != "reportauth") return null;
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]);
                // Returns the first p whose decoded value is not blank; any later p pairs are
                // never read.
                if (k.Equals("p", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(v))
                    return v;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 swork://doc?id=&lt;飞书Docx document_id&gt;（云文档引用）；非云文档链接返回 false。</summary>
    public static bool TryParseCloudDoc(string url, out string? docId)
    {
        // docId is set before the try so that every false return leaves it null.
        docId = null;
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "doc") return false;
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]);
                // A later id overwrites an earlier one, and blank ids are ignored.
                if (k.Equals("id", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(v)) docId = v;
            }
            // A doc link returns true even when no usable id was found, leaving docId null, so
            // callers need to check docId as well as the result.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>解析 swork://session?id=&lt;session_id&gt;：打开指定历史会话。</summary>
    public static string? ParseOpenSession(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "session") return null;
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                // Values are trimmed, and the first id that is non-empty after trimming is
                // returned.
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
                if (k.Equals("id", StringComparison.OrdinalIgnoreCase) && v.Length > 0) return v;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 swork://handoff?from=prep&amp;reports=a,b：报告制作 → PPT 制作回传。
    /// from 必填；reports= 可选（逗号分隔的报告 id）；解析失败返回 null。</summary>
    public static (string from, string[] reportIds)? ParseHandoff(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "handoff") return null;

            string? from = null;
            // Defaults to an empty array, so a handoff without reports= still returns a non-null
            // list.
            var reportIds = Array.Empty<string>();
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
                // Blank values are skipped before the keys are matched, so an empty from= cannot
                // clear an earlier from.
                if (v.Length == 0) continue;
                if (k.Equals("from", StringComparison.OrdinalIgnoreCase)) from = v;
                else if (k.Equals("reports", StringComparison.OrdinalIgnoreCase))
                    reportIds = v.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            }
            // from is the only required key: without it the whole link is rejected, even if
            // reports is present.
            return string.IsNullOrWhiteSpace(from) ? null : (from!, reportIds);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 swork://assets[?kind=slide-html|design-svg&amp;name=...&amp;source=nav]：
    /// 参数交给 AssetLibraryWebRoute.PathForDeepLink 得出路由；缺省路由为 /assetLibrary。</summary>
    public static bool TryParseAssets(string url, out string path)
    {
        // Set before parsing, so a false result still leaves a usable route. It also stays
        // /assetLibrary if PathForDeepLink throws, because the assignment below never runs.
        path = "/assetLibrary";
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host).ToLowerInvariant();
            if (action != "assets") return false;
            // Unlike the other parsers, keys here are case-sensitive. A repeated key keeps its
            // last value, and values are trimmed but kept even when empty.
            var args = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                args[pair[..eq]] = Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
            }
            // The collected arguments are handed to AssetLibraryWebRoute.PathForDeepLink, which
            // turns them into the route.
            path = AIAssistantClient.Models.AssetLibraryWebRoute.PathForDeepLink(args);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>解析 swork://designWeb?... → <see cref="DesignNavTarget"/>。</summary>
    public static bool TryParseDesignWeb(string url, out DesignNavTarget? target)
    {
        target = null;
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            var action = (string.IsNullOrEmpty(u.Host) ? u.AbsolutePath.Trim('/').Split('/')[0] : u.Host)
                .ToLowerInvariant();
            if (action != "designweb") return false;

            string? capability = null, toolId = null, taskId = null, page = null, id = null;
            int? resultIndex = null;
            foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
                // Empty values are skipped, so the matching fields stay null rather than becoming
                // empty strings.
                if (v.Length == 0) continue;
                if (k.Equals("capability", StringComparison.OrdinalIgnoreCase)) capability = v;
                else if (k.Equals("toolId", StringComparison.OrdinalIgnoreCase)) toolId = v;
                else if (k.Equals("taskId", StringComparison.OrdinalIgnoreCase)) taskId = v;
                else if (k.Equals("page", StringComparison.OrdinalIgnoreCase)) page = v;
                else if (k.Equals("id", StringComparison.OrdinalIgnoreCase)) id = v;
                else if (k.Equals("resultIndex", StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse(v, out var ri) && ri >= 0)
                    resultIndex = ri;
            }

            var t = new DesignNavTarget(
                Capability: capability,
                ToolId: toolId,
                TaskId: taskId,
                ResultIndex: resultIndex,
                Page: page,
                Id: id);
            // A designWeb link whose fields count as empty by IsEmpty still returns true but
            // leaves target null.
            if (!t.IsEmpty) target = t;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>swork://xxx[?...] → xxx 转小写（没有 host 时取首段路径）；非法 URL 返回 null。</summary>
    public static string? ParseTab(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
            var host = u.Host;
            if (string.IsNullOrEmpty(host))
                host = u.AbsolutePath.Trim('/').Split('/')[0];
            return string.IsNullOrWhiteSpace(host) ? null : host.ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>把 URL 转发给已在运行的实例。</summary>
    public static bool ForwardToRunningInstance(string url, int timeoutMs = 1500)
    {
        try
        {
            // This is a one-way client. The server reads until the stream ends, so the URL counts
            // as complete only once this stream is disposed when the method returns.
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Connect throws TimeoutException when no instance is listening; the catch turns that
            // into false.
            client.Connect(timeoutMs);
            // Both ends use UTF-8, and there is no length prefix or terminator; the end of the
            // stream marks the end of the message.
            var bytes = Encoding.UTF8.GetBytes(url);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Holding the mutex in a static field keeps it referenced for the life of the process, so its
    /// name stays taken for later processes.
    /// </summary>
    private static Mutex? _instance;

    /// <summary>
    /// 单实例：已有客户端在运行时把 url 交给它（不带链接的再次启动发 swork://，只让它把窗口提到前台），
    /// 返回 true 即本进程该退出。
    /// </summary>
    public static bool HandOverToRunningInstance(string? url)
    {
        // first is true only for the process that created the named mutex; that process returns
        // false and carries on starting up. Ownership is not requested, because the existence of
        // the name alone marks a running instance.
        _instance = new Mutex(false, PipeName, out var first);
        if (first) return false;
        // A failed forward is only logged; the method still returns true, so this process exits
        // and the link is not delivered.
        if (!ForwardToRunningInstance(url ?? Scheme + "://"))
            Logger.Warn("[DeepLink] 已有客户端在运行，但它的管道没有接（可能还在启动），链接未交出");
        return true;
    }

    // ===== 同进程内路由 =====

    /// <summary>宿主注册的路由处理器：swork:// 链接交给宿主处理。</summary>
    public static Action<string>? InProcessRouter { get; set; }

    /// <summary>同进程内直接路由（不经命名管道）；未注册处理器时返回 false。</summary>
    public static bool RouteInProcess(string url)
    {
        // The delegate is copied to a local so that a concurrent reset to null between the check
        // and the call cannot cause a NullReferenceException.
        var handler = InProcessRouter;
        if (handler == null) return false;
        handler(url);
        return true;
    }

    /// <summary>在后台线程监听来自新实例的 URL。</summary>
    public static void StartServer(Action<string> onUrl)
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // The pipe allows one server instance, and a fresh server is created for each
                    // message and disposed after it, so senders are handled one at a time.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // ReadToEnd blocks until the sending process closes its end of the pipe.
                    var received = reader.ReadToEnd()?.Trim();
                    // onUrl runs on this background thread, not on the thread that called
                    // StartServer.
                    if (!string.IsNullOrWhiteSpace(received)) onUrl(received!);
                }
                catch
                {
                    // Any failure, including an exception thrown by onUrl, pauses half a second
                    // before a new server is created, so a repeating error does not spin the loop.
                    Thread.Sleep(500);
                }
            }
        })
        {
            // As a background thread, this endless loop does not keep the process alive at exit.
            IsBackground = true,
            Name = "DeepLinkPipeServer"
        };
        t.Start();
    }

    /// <summary>把 swork:// 协议登记到当前用户（无需管理员权限；重复登记幂等覆盖）。</summary>
    public static void RegisterScheme()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            // Nothing is registered when the process runs under dotnet.exe, since the command
            // would then point at the runtime rather than at the client executable.
            if (string.IsNullOrEmpty(exe) || exe.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                return;

            using var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\swork");
            root.SetValue("", "URL:SWork Protocol");
            // The empty URL Protocol value is what makes the shell treat this key as a handler for
            // swork: links.
            root.SetValue("URL Protocol", "");

            using var icon = root.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exe}\",0");

            using var cmd = root.CreateSubKey(@"shell\open\command");
            // The shell substitutes the full link for %1; GetUrlFromArgs then picks it out of the
            // arguments.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>资源管理器右键「发送给 SWork」（任意文件），
    /// 以 --ingest "%1" 启动客户端。</summary>
    public static void RegisterContextMenu()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;

            // This local function captures exe and is only called after the check below has
            // returned for a missing exe or dotnet.exe.
            void Write(string root)
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\" + root + @"\shell\SendToSWork");
                k.SetValue("", "发送给 SWork");
                k.SetValue("Icon", $"\"{exe}\",0");
                using var c = k.CreateSubKey("command");
                c.SetValue("", $"\"{exe}\" --ingest \"%1\"");
            }
            if (string.IsNullOrEmpty(exe) || exe.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                return;

            // The * class applies the entry to every file type; %1 becomes the selected file's
            // path, which GetIngestUrlFromArgs turns into a file?path= link.
            Write("*");
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>向当前用户登记受支持文件类型的“打开方式”（--open-office "%1"）。</summary>
    public static void RegisterOfficeOpenWith()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe) || exe.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                return;

            using var progId = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\SWork.Office");
            progId.SetValue("", "SWork 文件编辑器");
            using var cmd = progId.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{exe}\" --open-office \"%1\"");

            // Each extension in OfficeLocalFile.Extensions gets an OpenWithProgids value naming
            // the progId, which adds the client to the Open With list without replacing the
            // extension's default handler.
            foreach (var ext in OfficeLocalFile.Extensions)
            {
                using var extKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\" + ext + @"\OpenWithProgids");
                extKey.SetValue("SWork.Office", "");
            }
        }
        catch (Exception ex)
        {
            // Unlike the other Register methods, a failure here is logged instead of being
            // silently ignored.
            AIAssistantClient.Services.Logger.Warn("[OfficeEditor] 打开方式登记失败：" + ex.Message);
        }
    }

    /// <summary>卸载时清理本包曾写入 HKCU 的打开方式 / 右键菜单项。</summary>
    public static void UnregisterAll()
    {
        // Each removal has its own try so that one failure does not stop the rest, and missing
        // keys or values are not treated as errors.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SWork.Office", throwOnMissingSubKey: false); } catch { /* ignore */ }
        foreach (var ext in OfficeLocalFile.Extensions)
        {
            try
            {
                using var extKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\" + ext + @"\OpenWithProgids", writable: true);
                // Only this program's value is deleted, leaving the extension's other
                // OpenWithProgids entries in place.
                extKey?.DeleteValue("SWork.Office", throwOnMissingValue: false);
            }
            catch { /* ignore */ }
        }
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\SendToSWork", throwOnMissingSubKey: false); } catch { /* ignore */ }
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Directory\shell\SendToSWork", throwOnMissingSubKey: false); } catch { /* ignore */ }
    }
}
