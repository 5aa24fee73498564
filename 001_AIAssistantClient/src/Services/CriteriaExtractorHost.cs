/*
 * Connects CriteriaAutoExtract's Log and Runner hooks to the real services: the Logger, plain file
 * reads, the officecli tool for docx/pptx, and an HttpClient POST. Each Runner call builds a fresh
 * Deps inside the lambda, so ApiBaseUrl and UserName are read from config when the run starts, not
 * at Install. Office text goes through RunTool, which launches the tool with a time limit, and
 * then through StripOfficeMarkup, which removes location tags before the text reaches the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// 提炼输入的组装：日志、读正文、HTTP 都在这里接到 CriteriaAutoExtract 上。
/// </summary>
public static class CriteriaExtractorHost
{
    private static bool _installed;

    /// <summary>办公文档读取上限（行数）。</summary>
    public const int OfficeMaxLines = 600;
    public const int OfficeTimeoutSeconds = 20;

    public static void Install(ConfigManager config)
    {
        // Later Install calls return here. The config captured by the first call stays in use.
        if (_installed) return;
        _installed = true;
        CriteriaAutoExtract.Log = (msg, warn) =>
        {
            if (warn) Logger.Warn("[Criteria] " + msg); else Logger.Info("[Criteria] " + msg);
        };
        CriteriaAutoExtract.Runner = (folder, only) => CriteriaExtractor.Run(folder, only, new CriteriaExtractor.Deps
        {
            LoadText = LoadText,
            Post = PostJson,
            ApiBaseUrl = config.ApiBaseUrl,
            OwnerName = config.UserName ?? ""
        });
    }

    private static string? LoadText(string folder, string relPath)
    {
        // Relative paths use '/', which is converted to the OS separator. The base is
        // canonicalized the same way the scanner does it.
        string abs = Path.Combine(CriteriaCandidates.CanonicalBase(folder), relPath.Replace('/', Path.DirectorySeparatorChar));
        var ext = CriteriaCandidates.Ext(relPath);
        switch (ext)
        {
            case "md": case "markdown": case "txt": case "csv": case "text":
                // Any read error returns null, and Fit then counts the document as empty.
                try { return File.ReadAllText(abs, Encoding.UTF8); } catch (Exception) { return null; }
            case "docx": case "pptx":
                return OfficeText(abs);
            case "pdf":
                // PDF 暂不读：officecli 是办公组件不是 PDF 解析器，
                // 把版式错乱的字符流喂给模型只会产出垃圾判据。
                return null;
            default:
                // Other extensions have no text reader, so they count as unreadable.
                return null;
        }
    }

    /// <summary>
    /// officecli view text --max-lines 600。
    /// 输出里每段带 [/slide[N]] 前缀，模型看 [xx] 方括号会反问"这是什么分节标签"。
    /// 谨慎点：整行以 [ 开头且到首个 "] " 为止 = Office 内容标签，剥掉。表格用制表符分隔不受影响。
    /// </summary>
    private static string? OfficeText(string abs)
    {
        string? exe = NativeAPIServer.ResolveOfficeCliExe();
        // If the officecli executable cannot be found, every docx/pptx counts as having no text.
        if (exe == null) return null;
        string? raw = RunTool(exe, new[] { "view", abs, "text", "--max-lines", OfficeMaxLines.ToString() });
        return raw == null ? null : StripOfficeMarkup(raw);
    }

    public static string StripOfficeMarkup(string raw)
    {
        var lines = new System.Collections.Generic.List<string>();
        foreach (var line0 in (raw ?? "").Split('\n'))
        {
            var line = line0.Replace("\r", "");
            // For example, "[/slide[1]/shape[2]] Title" becomes "Title". A line starting with "[/"
            // but with no "] " after it is kept whole.
            if (line.StartsWith("[/", StringComparison.Ordinal))
            {
                var end = line.IndexOf("] ", StringComparison.Ordinal);
                if (end >= 0) line = line.Substring(end + 2);
            }
            // The header check runs after tag stripping, and it matches only lines that start
            // exactly with "=== /slide".
            if (line.StartsWith("=== /slide", StringComparison.Ordinal)) continue; // 新版输出的导航头
            // Lines are trimmed only at the ends, so inner tab separators between table cells
            // survive. Lines that end up empty are dropped.
            line = line.Trim(' ', '\t');
            if (line.Length > 0) lines.Add(line);
        }
        return string.Join("\n", lines);
    }

    /// <summary>officecli 的启动参数。路径可能有空格 —— 用 ArgumentList 逐参转义，绝不拼字符串。</summary>
    internal static ProcessStartInfo OfficeCli(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(exe);
        // Each argument is added separately, so a path with spaces arrives as one argument.
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["OFFICECLI_RESIDENT_FLUSH"] = "each";
        psi.Environment["OFFICECLI_SKIP_UPDATE"] = "1";
        return psi;
    }

    private static string? RunTool(string exe, string[] args)
    {
        try
        {
            // A non-zero exit code (or a timeout) discards stdout, and the document counts as having
            // no text.
            return RunTool(OfficeCli(exe, args), OfficeTimeoutSeconds) is { ExitCode: 0 } r ? r.Stdout : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// 跑一个命令行程序，两路输出按 UTF-8 读，回退出码与输出；<paramref name="timeoutSeconds"/> 秒内没结束
    /// 就连同它起的子进程一起结束，回 null。起不来时抛出。
    /// </summary>
    internal static (int ExitCode, string Stdout, string Stderr)? RunTool(ProcessStartInfo psi, int timeoutSeconds)
    {
        // Redirecting both streams requires UseShellExecute to be false.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        using var p = Process.Start(psi);
        if (p == null) return null;
        // Both streams are drained asynchronously before waiting. Otherwise a full pipe buffer
        // could block the tool and turn into a false timeout.
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutSeconds * 1000))
        {
            // Kill(true) ends the whole process tree. A failure to kill is ignored because the
            // result is null either way.
            try { p.Kill(true); } catch (Exception) { }
            return null;
        }
        // The process has exited at this point, so both reads complete.
        return (p.ExitCode, so.GetAwaiter().GetResult(), se.GetAwaiter().GetResult());
    }

    /// <summary>生产用 HttpClient 实现：不用 GetStringAsync（它把传输失败和非 2xx 扔成同一种异常）。</summary>
    private static CriteriaExtractor.HttpOutcome PostJson(string url, string json)
    {
        try
        {
            // A new client with a 120-second limit is created per call.
            using var client = ApiHttp.Create(TimeSpan.FromSeconds(120), true);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var resp = client.PostAsync(url, content).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Every HTTP status, including 4xx and 5xx, comes back as Ok with its body. ParseReply
            // does the classification.
            return CriteriaExtractor.HttpOutcome.Ok((int)resp.StatusCode, body);
        }
        catch (Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            // The message comes from the innermost exception, which the loop above unwraps to.
            return CriteriaExtractor.HttpOutcome.Failed(ex.Message);
        }
    }
}
