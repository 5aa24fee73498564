using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

/// <summary>
/// WebSocketChatService sends and reconciles through the WPF Dispatcher, which can't run here; these
/// tests go through its parts that load no WPF type: the gateway connection, the tool dispatch, the
/// frame handling of the streamed reply, and the 409 round rules the send loop reconciles with.
/// </summary>
public class ChatServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("chattest").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private WebSocketChatService NewChat() => new(new ConfigManager(_dir), null!, null!);

    private static List<JsonElement> Frames(params string[] frames) =>
        frames.Select(f => JsonDocument.Parse(f).RootElement.Clone()).ToList();

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task A_tool_call_for_a_background_session_runs_in_that_sessions_folder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "work")).FullName;
        var server = new NativeAPIServer { ConversationFolderOf = sid => sid == "bg" ? ConversationFolder.Of(folder) : null };
        Assert.True(server.Start());
        var chat = NewChat();
        chat.CurrentSessionId = "on-screen";
        try
        {
            var result = await chat.ExecuteToolInvokeAsync("file_operations", """{"action":"file_write","path":"a.txt","content":"hi"}""", "bg");
            Assert.True(JsonDocument.Parse(result).RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal("hi", File.ReadAllText(Path.Combine(folder, "a.txt")));
        }
        finally
        {
            server.Stop();
        }

        // With the tool server gone the invoke still answers, with an error object for the model.
        var down = JsonDocument.Parse(await chat.ExecuteToolInvokeAsync("file_operations", """{"action":"file_read","path":"a.txt"}""", "bg")).RootElement;
        Assert.False(down.GetProperty("ok").GetBoolean());
    }

    /// <summary>Starts the gateway on a free 127.0.0.1 port; the settings name it by <paramref name="scheme"/>.</summary>
    private ConfigManager StartGateway(HttpListener gateway, string scheme)
    {
        var port = FreePort();
        gateway.Prefixes.Add($"http://127.0.0.1:{port}/");
        gateway.Start();
        var config = new ConfigManager(_dir);
        config.Set("chat_gateway_url", $"{scheme}://127.0.0.1:{port}/");
        return config;
    }

    /// <summary>Accepts the client's next connection (or the one <paramref name="next"/> waits for) and reads its first frame, the register.</summary>
    private static async Task<(HttpListenerContext Request, WebSocket Socket, JsonElement Register)> AcceptAsync(HttpListener gateway, Task<HttpListenerContext>? next = null)
    {
        var ctx = await (next ?? gateway.GetContextAsync()).WaitAsync(TimeSpan.FromSeconds(10));
        var socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[4096];
        var frame = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        return (ctx, socket, JsonDocument.Parse(buffer.AsMemory(0, frame.Count)).RootElement.Clone());
    }

    [Fact]
    public async Task Connecting_to_the_chat_gateway_registers_the_client_capabilities()
    {
        using var gateway = new HttpListener();
        // The settings name the gateway by http; the socket goes to ws.
        var config = StartGateway(gateway, "http");
        var chat = new WebSocketChatService(config, null!, null!);

        var connecting = chat.ConnectWithTokenAsync("tok");
        var (ctx, _, register) = await AcceptAsync(gateway);
        Assert.Equal("Bearer tok", ctx.Request.Headers["Authorization"]);
        await connecting;

        Assert.Equal("register", register.GetProperty("type").GetString());
        Assert.Contains(register.GetProperty("capabilities").EnumerateArray(), c => c.GetString() == "file_operations");
        Assert.True(chat.IsConnected);
        chat.Disconnect();
        Assert.False(chat.IsConnected);
    }

    [Fact]
    public async Task After_a_sign_out_the_next_sign_in_reconnects_a_dropped_socket_and_a_team_switch_rejoins()
    {
        using var gateway = new HttpListener();
        var config = StartGateway(gateway, "ws");
        var appState = new AppState();
        var chat = new WebSocketChatService(config, null!, null!);
        var token = "tok";
        chat.FollowSignIn(appState, () => token);

        appState.IsAuthenticated = true;
        await AcceptAsync(gateway);
        appState.IsAuthenticated = false;
        Assert.False(chat.IsConnected);
        appState.IsAuthenticated = true;
        var (_, socket, _) = await AcceptAsync(gateway);

        // The gateway drops the socket: the client comes back by itself.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await AcceptAsync(gateway);

        // A team switch rejoins with the new team.
        config.TenantCode = "t2";
        var (rejoin, _, _) = await AcceptAsync(gateway);
        Assert.Equal("t2", rejoin.Request.Headers["User-Tenant-Code"]);
        // Adding an account (a login while signed in) rejoins with the new account's token.
        token = "tok2";
        appState.RaiseAccountReauthenticated();
        var (relogin, _, _) = await AcceptAsync(gateway);
        Assert.Equal("Bearer tok2", relogin.Request.Headers["Authorization"]);
        chat.Disconnect();
    }

    [Fact]
    public async Task A_sign_out_during_the_reconnect_backoff_connects_nothing_and_a_sign_in_then_connects_once()
    {
        using var gateway = new HttpListener();
        var config = StartGateway(gateway, "ws");
        var appState = new AppState();
        var chat = new WebSocketChatService(config, null!, null!);
        chat.FollowSignIn(appState, () => "tok");
        appState.IsAuthenticated = true;
        var (_, socket, _) = await AcceptAsync(gateway);

        // The gateway drops the socket and the user signs out while the 1 s reconnect waits.
        async Task DropAndWaitForBackoff(WebSocket dropped)
        {
            await dropped.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            for (var i = 0; i < 500 && chat.ConnectionState != WsConnectionState.Reconnecting; i++) await Task.Delay(10);
        }
        await DropAndWaitForBackoff(socket);
        appState.IsAuthenticated = false;
        var next = gateway.GetContextAsync();
        Assert.NotSame(next, await Task.WhenAny(next, Task.Delay(2500)));

        // Signed in again: one connection; dropped, out and in again within the backoff: one more, and
        // none after the backoff.
        appState.IsAuthenticated = true;
        (_, socket, _) = await AcceptAsync(gateway, next);
        await DropAndWaitForBackoff(socket);
        appState.IsAuthenticated = false;
        appState.IsAuthenticated = true;
        await AcceptAsync(gateway);
        next = gateway.GetContextAsync();
        Assert.NotSame(next, await Task.WhenAny(next, Task.Delay(2500)));
        chat.Disconnect();
    }

    [Fact]
    public void Streamed_frames_fill_the_reply_bubble_and_an_error_frame_ends_it_as_failed()
    {
        var chat = NewChat();
        chat.Messages.Add(new ChatMessage { Id = "m1", Role = MessageRole.Assistant, IsStreaming = true });

        chat.ApplySseBatch("m1", Frames(
            """{"type":"chunk","content":"先看一下。"}""",
            """{"type":"tool_call","tool_id":"t1","tool_name":"file_read","tool_input":{"path":"a.txt"}}"""));
        var live = chat.Messages[0];
        Assert.True(live.IsStreaming);
        Assert.Equal("先看一下。", live.Text);
        Assert.Equal(ThinkingStepStatus.Running, live.ThinkingSteps.Single().Status);

        chat.ApplySseBatch("m1", Frames(
            """{"type":"chunk","content":"读到了"}""",
            """{"type":"error","content":"模型超时"}"""));
        var ended = chat.Messages[0];
        Assert.False(ended.IsStreaming);
        Assert.StartsWith("先看一下。读到了", ended.Text);
        Assert.EndsWith("模型超时", ended.Text);
        Assert.Equal(ThinkingStepStatus.Failed, ended.ThinkingSteps.Single().Status);
        Assert.Equal(new[] { ContentBlockType.Text, ContentBlockType.Tool, ContentBlockType.Text },
            ended.ContentBlocks.Select(b => b.Type));
        // Frames for a bubble that is no longer listed are dropped.
        chat.ApplySseBatch("gone", Frames("""{"type":"chunk","content":"x"}"""));
        Assert.Single(chat.Messages);
    }

    [Fact]
    public async Task A_409_round_rejection_is_reconciled_with_the_server_instead_of_resent()
    {
        var headers = new Dictionary<string, string> { ["X-Round-In-Flight"] = "1", ["X-Round-Duplicate"] = "user", ["X-Round-Duplicate-Msg"] = "m0" };
        string? Header(string name) => headers.TryGetValue(name, out var v) ? v : null;

        var duplicate = NativeChatRoundRejection.Classify(409, Header);
        Assert.Equal(RoundRejectionKind.Duplicate, duplicate.Kind);
        Assert.Equal("m0", duplicate.DuplicateMsg);
        Assert.Equal(RoundRejectionNext.PullAnswer, NativeChatRoundRejection.Decide(duplicate.Kind, ReconcileOutcome.Done));
        Assert.Equal(RoundRejectionNext.ShowFailure, NativeChatRoundRejection.Decide(duplicate.Kind, ReconcileOutcome.Failed));
        // An outcome the reconcile can't tell (here: no session to reconcile) shows the in-flight hint.
        var (done, hint, keepUnaccepted) = await NewChat().SettleRoundRejectionAsync(duplicate.Kind, "", "m1", "上一轮还在进行中", CancellationToken.None);
        Assert.Equal((false, "上一轮还在进行中", false), (done, hint, keepUnaccepted));

        headers.Remove("X-Round-Duplicate");
        var busy = NativeChatRoundRejection.Classify(409, Header);
        Assert.Equal(RoundRejectionKind.LockBusy, busy.Kind);
        Assert.Equal(RoundRejectionNext.PullPriorKeepUnaccepted, NativeChatRoundRejection.Decide(busy.Kind, ReconcileOutcome.Done));

        // Any other failure is no round rejection and goes to the retry path.
        Assert.Equal(RoundRejectionKind.NotInFlight, NativeChatRoundRejection.Classify(502, Header).Kind);
        Assert.Equal(RoundRejectionKind.NotInFlight, NativeChatRoundRejection.Classify(409, _ => null).Kind);
    }
}
