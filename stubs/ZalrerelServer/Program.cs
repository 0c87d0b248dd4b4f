// Stand-in for the ZalreRel chat platform: a plain local server that lets Zalrerel Bot Manager
// run for real on a machine without the platform. It does only what the manager and its bots
// use: bot login/logout, the WebSocket with __act frames, and a few /dev endpoints that play a
// chat user and read what the bots sent. Accounts come from accounts.json beside the program.
//   dotnet run --project stubs/ZalrerelServer -- --urls http://127.0.0.1:5080 [--files <dir>]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

// Login matches the api_key query value and the bot_token form field against accounts.json, keeps
// a random session id in sessions and hands it back as the usr_data cookie. /ws accepts a socket
// only for a session id found there and keeps it in clients until its receive loop ends. Text
// frames starting with __act: are parsed and appended to log for /dev/log, and a msg_send is
// rebroadcast as msg_new to the other sockets. /dev/say sends a msg_new to all connected sockets,
// and /dev/expire empties sessions, then sends invalid_user and a close frame to each connected
// socket.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!;
var sessions = new ConcurrentDictionary<string, Account>();
var clients = new ConcurrentDictionary<Guid, Client>();
var log = new List<JsonObject>();
var msgSeq = 0;

app.UseWebSockets();

var files = app.Configuration["files"];
if (!string.IsNullOrEmpty(files))
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)),
        RequestPath = "/files",
        ServeUnknownFileTypes = true
    });

app.MapPost("/api/v1/login", (HttpContext ctx) =>
{
    var apiKey = ctx.Request.Query["api_key"].ToString();
    var token = ctx.Request.HasFormContentType ? ctx.Request.Form["bot_token"].ToString() : "";
    var account = accounts.FirstOrDefault(a => a.api_key == apiKey && a.bot_token == token);
    if (account == null) return Results.Json(new { error = "invalid bot_token or api_key" }, statusCode: 401);
    var session = Guid.NewGuid().ToString("N");
    sessions[session] = account;
    ctx.Response.Cookies.Append("usr_data", session, new CookieOptions { Path = "/", HttpOnly = true });
    return Results.Json(new { data = new { you_are = new { account.user_key, account.nickname } } });
});

app.MapPost("/api/v1/logout", (HttpContext ctx) =>
{
    if (ctx.Request.Cookies["usr_data"] is { } session) sessions.TryRemove(session, out _);
    return Results.Json(new { ok = true });
});

app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var session = ctx.Request.Cookies["usr_data"];
    if (session == null || !sessions.TryGetValue(session, out var account)) return Results.Unauthorized();

    var client = new Client(await ctx.WebSockets.AcceptWebSocketAsync(), account);
    var id = Guid.NewGuid();
    clients[id] = client;
    try { await ReceiveAsync(client); }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    finally { clients.TryRemove(id, out _); }
    return Results.Empty;
});

app.MapPost("/dev/say", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var nickname = form["nickname"].ToString();
    var userKey = accounts.FirstOrDefault(a => a.nickname == nickname)?.user_key ?? "u-" + nickname;
    var msg = NewMessage(form["room_id"].ToString(), userKey, nickname, form["text"].ToString());
    await BroadcastAsync(msg, null);
    return Results.Json(new { ok = true, sockets = clients.Count });
});

app.MapGet("/dev/log", () => { lock (log) return Results.Json(log.ToList()); });

app.MapPost("/dev/expire", async () =>
{
    sessions.Clear();
    var frame = new JsonObject { ["action"] = "invalid_user", ["dev_data"] = "session expired" };
    foreach (var c in clients.Values)
    {
        await c.SendAsync(frame.ToJsonString());
        await c.CloseAsync(WebSocketCloseStatus.PolicyViolation);
    }
    return Results.Json(new { ok = true });
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"ZalrerelServer (stand-in) listening: {string.Join(", ", app.Urls)}; accounts: {accounts.Count}"));
app.Run();

JsonObject NewMessage(string roomId, string userKey, string nickname, string text) => new()
{
    ["action"] = "msg_new",
    ["data"] = new JsonObject
    {
        ["msg_id"] = "m" + Interlocked.Increment(ref msgSeq),
        ["room_id"] = roomId,
        ["user_key"] = userKey,
        ["nickname"] = nickname,
        ["text"] = text
    }
};

async Task BroadcastAsync(JsonObject frame, Client? except)
{
    var text = frame.ToJsonString();
    foreach (var c in clients.Values)
        if (c != except) await c.SendAsync(text);
}

async Task ReceiveAsync(Client client)
{
    var buffer = new byte[64 * 1024];
    while (client.Socket.State == WebSocketState.Open)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await client.Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure);
                return;
            }
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        var text = Encoding.UTF8.GetString(ms.ToArray());
        if (!text.StartsWith("__act:")) continue;
        JsonObject? act;
        try { act = JsonNode.Parse(text["__act:".Length..]) as JsonObject; }
        catch (JsonException) { continue; }
        if (act == null) continue;

        var action = act["action"]?.GetValue<string>() ?? "";
        var data = act["data"]?.DeepClone();
        lock (log)
            log.Add(new JsonObject
            {
                ["time"] = DateTime.UtcNow.ToString("O"),
                ["user_key"] = client.Account.user_key,
                ["nickname"] = client.Account.nickname,
                ["action"] = action,
                ["data"] = data
            });
        if (action == "msg_send")
            await BroadcastAsync(NewMessage(data?["room_id"]?.ToString() ?? "", client.Account.user_key,
                client.Account.nickname, data?["text"]?.ToString() ?? ""), client);
    }
}

record Account(string api_key, string bot_token, string user_key, string nickname);

sealed class Client(WebSocket socket, Account account)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    public WebSocket Socket { get; } = socket;
    public Account Account { get; } = account;

    public async Task SendAsync(string text)
    {
        await _send.WaitAsync();
        try
        {
            if (Socket.State == WebSocketState.Open)
                await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }

    /// <summary>Sends the close frame once; the receive loop then sees the other side's answer.</summary>
    public async Task CloseAsync(WebSocketCloseStatus status)
    {
        await _send.WaitAsync();
        try
        {
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await Socket.CloseOutputAsync(status, "", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }
}
