using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Services;

/// <summary>
/// 扩展与 SyneRen 之间的本地连接（native messaging host）。
///
/// SyneRen 监听的是本机具名管道（"." + BrowserBridgeProtocol.PipeName()），而扩展说的是标准输入输出 ——
/// 所以必须有一个中间人把两边接起来。两侧都是长度前缀分帧。
///
/// 双向中转：扩展发来的帧里带 "type":"result_chunk" 的（扩展把一条大结果切成的碎片）拼回完整结果，
/// 拼齐后当一条帧发给 SyneRen —— 所以碎片这件事 SyneRen 根本感知不到，它收到的只是一条完整帧。
/// 桌面发来的帧一律透传。
/// </summary>
internal class Program
{
    /// <summary>
    /// Returns 1 when the pipe name cannot be built or the app is not reachable, and 0 once the
    /// extension side closes.
    /// </summary>
    private static int Main(string[] args)
    {
        string pipeName;
        try { pipeName = BrowserBridgeProtocol.PipeName(); }
        catch (Exception ex) { Log(ex.Message); return 1; }

        var app = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits at most 1500 ms, so SyneRen must already be listening when the browser starts
        // this host.
        try { app.Connect(1500); }
        catch (Exception ex)
        {
            Log($"SyneRen 未运行或管道不存在（{pipeName}）：{ex.Message}");
            return 1;
        }

        var stdin = Console.OpenStandardInput();
        var stdout = Console.OpenStandardOutput();

        // app 管道 → 扩展：独立线程读帧并原样写。
        // app 这一侧是 SyneRen 自家的管道，对端断了 host 就跟着退出。
        var downstream = new System.Threading.Thread(() =>
        {
            byte[]? frame;
            while ((frame = BrowserBridgeProtocol.ReadFrame(app)) is not null)
                if (!BrowserBridgeProtocol.WriteFrame(stdout, frame)) break;
            Log("app 侧连接结束");
            // The main thread is blocked reading stdin, so only a process exit ends the host when
            // the app side closes.
            Environment.Exit(0);
        })
        { IsBackground = true, Name = "bridge-host-downstream" };
        downstream.Start();

        // 扩展 → app 管道：原样转发，并把扩展切的 result_chunk 拼回整块。
        var assembler = new ChunkAssembler();
        while (true)
        {
            var line = BrowserBridgeProtocol.ReadFrame(stdin);
            if (line is null) break;

            JsonElement obj;
            // JSON is parsed only to look at "type"; frames that are not chunks are forwarded as
            // the original bytes, not re-serialized.
            try { obj = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(line); }
            catch (System.Text.Json.JsonException) { Log("扩展发来非 JSON 帧，丢弃"); continue; }

            if (obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                && t.GetString() == "result_chunk")
            {
                // 碎片不等于结果：没拼齐就继续收，不能立刻回发
                var whole = assembler.Feed(obj);
                // Null covers both "more chunks still to come" and "malformed chunk, dropped".
                if (whole is null) continue;
                // The joined payload strings, UTF-8 encoded, become the body of one frame, so the
                // app never sees chunk framing.
                if (!BrowserBridgeProtocol.WriteFrame(app, whole)) break;
                continue;
            }

            if (!BrowserBridgeProtocol.WriteFrame(app, line)) break;
        }
        Log("扩展侧连接结束");
        app.Dispose();
        return 0;
    }

    /// <summary>
    /// Swallows any error so logging can never stop the relay.
    /// </summary>
    internal static void Log(string s)
    {
        // stdout 是协议通道，诊断只能去 stderr
        try { Console.Error.WriteLine("[syneren-bridge-host] " + s); } catch { }
    }
}

/// <summary>把 result_chunk 碎片重新拼成一条完整的结果帧。按 request_id 分桶，凑齐才吐出；总块数以首块为准。</summary>
internal sealed class ChunkAssembler
{
    /// <summary>
    /// Keyed by request_id; each bucket keeps the chunk count and the payloads received so far by
    /// seq.
    /// </summary>
    private readonly Dictionary<string, (int total, Dictionary<int, string> parts)> _buffers = new();

    /// <summary>喂一块；凑齐返回整条结果的 UTF-8 字节（调用方原样写成一帧），否则返回 null。</summary>
    public byte[]? Feed(JsonElement obj)
    {
        if (!obj.TryGetProperty("request_id", out var rid) || rid.ValueKind != JsonValueKind.String) return null;
        if (!obj.TryGetProperty("seq", out var seqEl) || seqEl.ValueKind != JsonValueKind.Number || !seqEl.TryGetInt32(out var seq)) return null;
        if (!obj.TryGetProperty("total", out var totalEl) || totalEl.ValueKind != JsonValueKind.Number || !totalEl.TryGetInt32(out var total)) return null;
        if (!obj.TryGetProperty("payload", out var payEl) || payEl.ValueKind != JsonValueKind.String) return null;
        if (total <= 0 || seq < 0) return null;

        var key = rid.GetString()!;
        // Only the first chunk of a request_id sets total; the total in later chunks is ignored.
        if (!_buffers.TryGetValue(key, out var buf))
            buf = (total, new Dictionary<int, string>());
        if (seq >= buf.total) return null;
        // A repeated seq overwrites the earlier payload and does not raise the count.
        buf.parts[seq] = payEl.GetString() ?? "";
        _buffers[key] = buf;

        // Because seq was checked to lie in [0, stored total), Count reaches total only when every
        // index is present. For example, with total 3, seqs 0, 2, 1 complete on the third chunk.
        if (buf.parts.Count != buf.total) return null;

        var sb = new StringBuilder();
        for (int k = 0; k < buf.total; k++) sb.Append(buf.parts[k]);
        // The bucket is dropped once emitted, so the same request_id can start a new set.
        _buffers.Remove(key);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
