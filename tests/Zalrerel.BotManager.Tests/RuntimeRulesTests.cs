using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalrerel.BotManager.Core.Helpers;
using Zalrerel.BotManager.Core.Network;
using Zalrerel.BotManager.Core.Runtime;

namespace Zalrerel.BotManager.Tests;

/// <summary>The rules under the platform jobs: login, the socket's relogin, rate limit, fetch and the event loop.</summary>
public class RuntimeRulesTests : IClassFixture<StandIn>
{
    private readonly StandIn _server;

    public RuntimeRulesTests(StandIn server) => _server = server;

    [Fact]
    public void Login_fails_on_401_a_non_JSON_body_and_a_missing_session_cookie()
    {
        using var http = new TinyHttp(ctx =>
        {
            // The api_key picks the failure: a bare 401, an HTML body, or a valid JSON reply with
            // no session cookie.
            switch (ctx.Request.QueryString["api_key"])
            {
                case "401": ctx.Response.StatusCode = 401; break;
                case "html": TinyHttp.Write(ctx, "<html>bakım</html>"); break;
                case "nocookie": TinyHttp.Write(ctx, "{\"data\":{\"you_are\":{\"user_key\":\"u1\",\"nickname\":\"n\"}}}"); break;
            }
        });
        using var ws = new Workspace(new { ApiBaseUrl = http.Url });
        string Login(string key)
        {
            // A new ApiManager for each attempt keeps the LastError of each case separate.
            using var api = new ApiManager();
            Assert.False(api.LoginBotAsync(key, "t").GetAwaiter().GetResult());
            return api.LastError;
        }

        Assert.StartsWith("401 Unauthorized", Login("401"));
        Assert.Equal("Sunucu JSON yerine beklenmeyen bir yanıt döndü.", Login("html"));
        Assert.Equal("Login başarılı ama oturum çerezi ya da bot kullanıcı anahtarı alınamadı.", Login("nocookie"));
    }

    [Fact]
    public void Socket_logs_in_again_when_refused_and_gives_up_after_three_failed_relogins()
    {
        using var ws = new Workspace(_server.Settings());
        var wsUrl = $"ws://127.0.0.1:{_server.Port}/ws";

        var attempts = 0;
        string? fatal = null;
        using (var socket = new WebSocketManager(wsUrl, "usr_data=eski", _ => { attempts++; return Task.FromResult<string?>(null); }))
        {
            socket.Fatal += m => fatal = m;
            socket.Start();
            Wait.Until(() => fatal != null, "give up");
            Assert.Equal(3, attempts);
            Assert.StartsWith("Yeniden login 3 kez başarısız oldu.", fatal);
        }

        using var api = new ApiManager();
        var connected = false;
        // Here the callback really logs in and returns the new cookie header, so the socket
        // connects and an action can be sent.
        var socket2 = new WebSocketManager(wsUrl, "usr_data=eski", async ct =>
            await api.LoginBotAsync(StandIn.ApiKey, StandIn.Token, ct) ? api.CookieHeader : null);
        socket2.Connected += () => connected = true;
        socket2.Start();
        Wait.Until(() => connected, "connected after relogin");
        Assert.True(socket2.SendActionAsync("usr_activity", "{\"x\":1}").GetAwaiter().GetResult());
        socket2.StopAsync().GetAwaiter().GetResult();
        socket2.Dispose();
    }

    [Fact]
    public void Rate_limiter_spaces_counted_sends_and_drops_past_a_full_queue()
    {
        var warnings = new List<string>();
        var sent = new List<(string Name, DateTime At)>();
        var gate = new TaskCompletionSource();
        // The numbers in play are two counted sends per one-second window and room for two waiting
        // sends. Only one warning is raised even though two sends are dropped.
        using var limiter = new RateLimiter(2, 1, 2, w => { lock (warnings) warnings.Add(w); });
        Func<Task> Send(string name, Task? wait = null) => async () =>
        {
            lock (sent) sent.Add((name, DateTime.UtcNow));
            if (wait != null) await wait;
        };

        // a's send waits on gate and holds the limiter, so b and c stay queued and fill it.
        Assert.True(limiter.Enqueue(Send("a", gate.Task)));
        Wait.Until(() => sent.Count == 1, "first send under way");
        Assert.True(limiter.Enqueue(Send("b")));
        Assert.True(limiter.Enqueue(Send("c")));
        Assert.False(limiter.Enqueue(Send("dropped")));
        Assert.False(limiter.Enqueue(Send("dropped too")));
        // An uncounted send is accepted even though the queue is full.
        Assert.True(limiter.Enqueue(Send("room action"), countsTowardLimit: false));
        Assert.Single(warnings);
        Assert.StartsWith("Mesaj sırası dolu (2)", warnings[0]);

        gate.SetResult();
        Wait.Until(() => sent.Count == 4, "queue drained");
        Assert.Equal(["a", "b", "c", "room action"], sent.Select(s => s.Name));
        // a and b use up the window, so c waits about a second after a. The uncounted send follows
        // c with no delay.
        Assert.True(sent[2].At - sent[0].At >= TimeSpan.FromSeconds(0.9), "third counted send waits for the window");
        Assert.True(sent[3].At - sent[2].At < TimeSpan.FromSeconds(0.5), "uncounted sends do not wait");
    }

    [Fact]
    public void Fetch_keeps_the_size_limit_and_private_addresses_are_blocked()
    {
        var big = new string('x', 3000);
        // /small returns JSON, /big returns 3000 bytes in one response, and /chunked sends the
        // same 3000 bytes chunked.
        using var http = new TinyHttp(ctx => TinyHttp.Write(ctx, ctx.Request.Url!.AbsolutePath == "/small" ? "{\"a\":1}" : big, chunked: ctx.Request.Url.AbsolutePath == "/chunked"));
        // HttpManager builds its client once a process, from the settings of that moment: this is
        // the only test here that reaches it (the bots' fetch tests run the program as a process).
        using var ws = new Workspace(new { Fetch = new { MaxResponseKb = 2, BlockPrivateNetworks = false } });
        // The options JSON asks for a POST with a JSON body. FetchAsync returns a JSON reply with
        // ok, data and error fields.
        JObject Fetch(string path) => JObject.Parse(HttpManager.FetchAsync(http.Url + path, "{\"method\":\"post\",\"body\":{\"q\":1}}", default).GetAwaiter().GetResult());

        var small = Fetch("/small");
        Assert.True((bool)small["ok"]!);
        Assert.Equal(1, (int)small["data"]!["a"]!);
        // MaxResponseKb 2 sets a 2048 byte limit. The /big reply is refused with its size of 3000,
        // while the chunked reply is reported only as exceeding the limit.
        Assert.Equal("Yanıt çok büyük (3000 bayt, sınır 2048).", (string?)Fetch("/big")["error"]);
        Assert.Equal("Yanıt 2048 bayt sınırını aşıyor.", (string?)Fetch("/chunked")["error"]);

        // Loopback, 10/8, both ends of 172.16/12, 192.168/16, link-local, 100.64/10, the
        // unspecified address, multicast, IPv6 loopback, unique-local, IPv6 link-local and an
        // IPv4-mapped private address all count as private.
        foreach (var ip in new[] { "127.0.0.1", "10.1.2.3", "172.16.0.1", "172.31.255.255", "192.168.1.1", "169.254.1.1", "100.64.0.1", "0.0.0.0", "224.0.0.1", "::1", "fd00::1", "fe80::1", "::ffff:10.0.0.1" })
            Assert.True(HttpManager.IsPrivate(IPAddress.Parse(ip)), ip);
        foreach (var ip in new[] { "8.8.8.8", "172.32.0.1", "100.128.0.1", "2001:4860::8888" })
            Assert.False(HttpManager.IsPrivate(IPAddress.Parse(ip)), ip);
    }

    [Fact]
    public void Event_loop_timers_and_a_full_queue()
    {
        var errors = new List<Exception>();
        using var loop = new BotEventLoop("t", e => { lock (errors) errors.Add(e); });
        var once = 0;
        loop.SetTimer(10, false, () => once++);
        var ticks = 0;
        var interval = loop.SetTimer(10, true, () => ticks++);
        Wait.Until(() => once == 1 && ticks >= 3, "timers fired");
        // Once the one-shot timer has fired it leaves TimerCount, and the interval alone remains
        // until it is cleared.
        Assert.Equal(1, loop.TimerCount);
        loop.ClearTimer(interval);
        Assert.Equal(0, loop.TimerCount);
        // Invoke reads ticks on the loop. Getting the same value after 100 ms shows that the
        // cleared interval has stopped.
        var after = loop.Invoke(() => ticks, TimeSpan.FromSeconds(5));
        Thread.Sleep(100);
        Assert.Equal(after, loop.Invoke(() => ticks, TimeSpan.FromSeconds(5)));

        using var block = new ManualResetEventSlim();
        // Post(block.Wait) blocks the loop, so Invoke cannot run and times out after 50 ms.
        loop.Post(block.Wait);
        Assert.Throws<TimeoutException>(() => loop.Invoke(() => 0, TimeSpan.FromMilliseconds(50)));
        // While the loop is blocked, 10,001 posts overflow the queue bound of 10000. Rejected
        // posts return false and report an error through the callback.
        var accepted = Enumerable.Range(0, 10_001).Count(_ => loop.Post(() => { }));
        block.Set();
        Assert.True(accepted < 10_001);
        Assert.Contains(errors, e => e.Message.StartsWith("Olay kuyruğu dolu (10000)."));
    }
}
