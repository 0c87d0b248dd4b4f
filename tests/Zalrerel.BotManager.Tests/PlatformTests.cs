using Xunit;
using Zalrerel.BotManager.Core.Runtime;

namespace Zalrerel.BotManager.Tests;

/// <summary>Bots run against the stand-in platform (stubs/ZalrerelServer), as a user runs them.</summary>
public class PlatformTests : IClassFixture<StandIn>
{
    private readonly StandIn _server;

    public PlatformTests(StandIn server) => _server = server;

    /// <summary>
    /// The bot covers each routing case: a plain command, an owner-only one, one with a 30 second
    /// cooldown, one that throws, and one that counts in saved state. Its lifecycle hooks log what
    /// they receive.
    /// </summary>
    private const string ChatBot = """
        class B extends VoxBot {
            constructor() {
                super({ name: 'sohbet' });
                this.command('ping', { description: 'p' }, (msg, args) => msg.reply('pong ' + args.join(',')));
                this.command('admin', { ownerOnly: true }, msg => msg.reply('yetkili'));
                this.command('slow', { cooldown: 30 }, msg => msg.reply('yavaş'));
                this.command('crash', {}, () => { throw new Error('komut patladı'); });
                this.command('count', {}, msg => {
                    const n = (state.get('count') || 0) + 1;
                    state.set('count', n, undefined, true);
                    msg.reply('sayı ' + n);
                });
            }
            onConnected() { console.log('bağlandı ' + this.meta.nickname + ' ' + this.meta.sessionId); }
            onDisconnected(reason) { console.log('koptu ' + reason); }
            onMessage(msg) { console.log('mesaj ' + msg.nickname + ': ' + msg.text); }
            onCommand(name, args, msg) { msg.reply('bilinmeyen ' + name + ' ' + args.length); }
            onStop() { console.log('duruyor'); }
        }
        module.exports = B;
        """;

    private Workspace Start(string name, object? settings = null, string script = ChatBot)
    {
        var ws = new Workspace(settings ?? _server.Settings());
        ws.WriteBot(name, script, StandIn.Token, StandIn.ApiKey, "Boss");
        Assert.Contains($"'{name}' arka planda çalışıyor", ws.Run("bot start " + name));
        Wait.Until(() => BotRegistry.Get(name)?.Status == BotStatus.Running, "connected");
        return ws;
    }

    /// <summary>
    /// Polls until at least expected messages have arrived after count, then returns every message
    /// after count, so extra replies fail the equality checks.
    /// </summary>
    private List<string> SentAfter(int count, int expected)
    {
        Wait.Until(() => _server.Sent().Count >= count + expected, $"{expected} messages");
        return _server.Sent().Skip(count).ToList();
    }

    [Fact]
    public void Bot_start_connects_answers_a_command_and_stops()
    {
        var before = _server.Sent().Count;
        using var ws = Start("b");
        Assert.Contains("[b] WebSocket bağlantısı açıldı.", ws.Output);
        Wait.Until(() => ws.LogOf("b").Contains("bağlandı DemoBot 1"), "onConnected");

        // The doubled space gives no empty argument, so args arrive as a and b.
        _server.Say("/b:ping a  b");
        Assert.Equal(["pong a,b"], SentAfter(before, 1));
        var status = ws.Run("bot status b");
        Assert.Contains("[b] Running", status);
        Assert.Contains("bağlantı: 1 | hata: 0", status);

        Assert.Contains("[b] Bot durduruldu.", ws.Run("bot stop b"));
        Assert.Contains("[LOG] duruyor", ws.LogOf("b"));
        Assert.Equal(BotStatus.Stopped, BotRegistry.Get("b")!.Status);
    }

    [Fact]
    public void Bot_start_all_starts_every_loaded_bot()
    {
        using var ws = new Workspace(_server.Settings());
        // With nothing loaded, start all says so. Once two bots are loaded, both reach Running.
        Assert.Contains("Başlatılacak yüklü bot yok", ws.Run("bot start all"));
        ws.WriteBot("a1", ChatBot, StandIn.Token, StandIn.ApiKey);
        ws.WriteBot("a2", ChatBot, StandIn.Token, StandIn.ApiKey);
        ws.Run("bot load a1");
        ws.Run("bot load a2");

        ws.Run("bot start all");
        Wait.Until(() => BotRegistry.All.Count(b => b.Status == BotStatus.Running) == 2, "both running");
        var list = ws.Run("bot list");
        Assert.Contains(" -> a1 [AKTİF]", list);
        Assert.Contains(" -> a2 [AKTİF]", list);
    }

    [Fact]
    public void Wrong_token_fails_with_401()
    {
        using var ws = new Workspace(_server.Settings());
        ws.WriteBot("w", ChatBot, "wrong-token", StandIn.ApiKey);
        var output = ws.Run("bot start w");
        Assert.Contains("Login başarısız: 401 Unauthorized: bot token veya API key hatalı", output);
        Assert.DoesNotContain("arka planda çalışıyor", output);
        Assert.Equal(BotStatus.Failed, BotRegistry.Get("w")!.Status);
        Assert.Contains("[HATA]", ws.Run("bot list"));
    }

    [Fact]
    public void Sdk_routes_commands_with_owner_and_cooldown_rules()
    {
        var before = _server.Sent().Count;
        using var ws = Start("b", _server.Settings(perWindow: 100));
        var bot = BotRegistry.Get("b")!;

        // The prefix and the command match regardless of case, and runs of spaces between
        // arguments collapse.
        _server.Say("/B:PING x   y");
        Assert.Equal("pong x,y", SentAfter(before, 1)[0]);
        // A command for another bot is not answered but still reaches onMessage. The bot's own
        // message reaches neither. An unknown command goes to onCommand with its two arguments, so
        // its reply is the second one.
        _server.Say("/other:ping");
        _server.Say("/b:self", nickname: "DemoBot");       // the bot's own account
        _server.Say("/b:nope 1 2");
        Assert.Equal("bilinmeyen nope 2", SentAfter(before, 2)[1]);
        Assert.Contains("mesaj Ali: /other:ping", ws.LogOf("b"));
        Assert.DoesNotContain("mesaj DemoBot", ws.LogOf("b"));

        // Ali is refused admin and Boss gets it. Ali's second slow within 30 seconds gets the wait
        // message, while Boss's slow is still answered.
        _server.Say("/b:admin");
        _server.Say("/b:admin", nickname: "Boss");
        _server.Say("/b:slow");
        _server.Say("/b:slow");
        _server.Say("/b:slow", nickname: "Boss");
        Assert.Equal(
            ["Bu komutu yalnız bot sahipleri kullanabilir.", "yetkili", "yavaş", "Bu komutu tekrar kullanmak için 30 sn bekleyin.", "yavaş"],
            SentAfter(before, 7).Skip(2));

        // The throwing command counts as one script error and sends nothing, so the total stays at
        // seven.
        _server.Say("/b:crash");
        Wait.Until(() => bot.ErrorCount == 1, "script error counted");
        Assert.Contains("komut patladı", ws.LogOf("b"));
        Assert.Equal(7, _server.Sent().Count - before);
    }

    [Fact]
    public void State_is_read_back_after_the_bot_restarts()
    {
        var before = _server.Sent().Count;
        using var ws = Start("c");
        _server.Say("/c:count");
        Assert.Equal(["sayı 1"], SentAfter(before, 1));
        ws.Run("bot stop c");
        // Stopping writes state to states/c/general.json. After the restart, count goes on from 1
        // to 2.
        Assert.Contains("\"count\": 1", File.ReadAllText(Path.Combine(ws.Dir, "states", "c", "general.json")));

        ws.Run("bot start c");
        Wait.Until(() => BotRegistry.Get("c")?.Status == BotStatus.Running, "running again");
        _server.Say("/c:count");
        Assert.Equal(["sayı 1", "sayı 2"], SentAfter(before, 2));
    }

    [Fact]
    public void Rate_limit_holds_the_sixth_message_of_a_window()
    {
        var before = _server.Log().Count;
        using var ws = Start("r", _server.Settings(perWindow: 5, windowSeconds: 2), """
            class R extends VoxBot {
                onConnected() { for (let i = 1; i <= 6; i++) this.sendMessage('r1', 'm' + i); }
            }
            module.exports = R;
            """);
        Wait.Until(() => _server.Log().Count >= before + 6, "six messages", 20000);
        var times = _server.Log().Skip(before).Select(e => DateTime.Parse((string)e["time"]!)).ToList();
        Assert.True(times[4] - times[0] < TimeSpan.FromSeconds(1), "the first five go at once");
        Assert.True(times[5] - times[0] >= TimeSpan.FromSeconds(1.8), "the sixth waits for the window");
    }

    [Fact]
    public void Reconnects_with_a_new_login_after_the_server_restarts()
    {
        using var ws = Start("d");
        _server.Stop();
        Wait.Until(() => BotRegistry.Get("d")!.Status == BotStatus.Reconnecting, "reconnecting");
        Assert.Contains(" -> d [YENİDEN BAĞLANIYOR]", ws.Run("bot list"));
        _server.Start();

        Wait.Until(() => BotRegistry.Get("d")!.ConnectCount == 2 && BotRegistry.Get("d")!.Status == BotStatus.Running, "reconnected", 20000);
        var log = ws.LogOf("d");
        Assert.Contains("Oturum sunucu tarafından reddedildi", log);
        Assert.Contains("Yeniden login başarılı.", log);
        Assert.Contains("bağlandı DemoBot 2", log);
        Assert.Contains("koptu ", log);
    }

    [Fact]
    public void Relogs_in_when_the_server_expires_the_session()
    {
        using var ws = Start("e");
        _server.Expire();
        Wait.Until(() => BotRegistry.Get("e")!.ConnectCount == 2, "reconnected");
        var log = ws.LogOf("e");
        Assert.Contains("Sunucu oturumu geçersiz saydı (session expired).", log);
        Assert.Contains("Yeniden login başarılı.", log);
    }

    [Fact]
    public void Headless_bot_with_watch_starts_at_launch_reloads_and_stops_on_SIGTERM()
    {
        using var ws = new Workspace(_server.Settings());
        ws.WriteBot("h", ChatBot, StandIn.Token, StandIn.ApiKey);
        // Headless with --watch starts the named bot at launch. Appending to its script triggers a
        // reload, and a second WebSocket open line, three parts after the split, shows it
        // connected again.
        using var program = new ProgramProcess(ws.Dir, ["--bot", "h", "--headless", "--watch", "--no-update-check"]);
        program.WaitFor("[h] WebSocket bağlantısı açıldı.");

        File.AppendAllText(Path.Combine(ws.BotsDir, "h.js"), "\n// kaydedildi\n");
        program.WaitFor("[h] Dosya değişti, yeniden yükleniyor...");
        Wait.Until(() => program.Output.Split("WebSocket bağlantısı açıldı.").Length == 3, "connected again");

        // SIGTERM stops the bot and runs onStop, whose console line appears with the [h] prefix,
        // before the program exits with 0.
        program.Sigterm();
        Assert.Equal(0, program.WaitForExit());
        Assert.Contains("[h] duruyor", program.Output);
        Assert.Contains("Görüşürüz ;)", program.Output);
    }

    [Fact]
    public void Fetch_reaches_the_server_only_when_private_networks_are_allowed()
    {
        var script = $$"""
            class F extends VoxBot {
                constructor() {
                    super();
                    fetch('{{_server.Url}}/dev/log').then(r => console.log('getirildi ' + r.ok + ' ' + r.status + ' ' + Array.isArray(r.data) + ' ' + r.error));
                }
            }
            module.exports = F;
            """;
        foreach (var (block, expected) in new[] { (false, "getirildi true 200 true null"), (true, "getirildi false 0 false '127.0.0.1' yerel ağ adresine çıkıyor") })
        {
            using var ws = new Workspace(_server.Settings(blockPrivate: block));
            ws.WriteBot("f", script, StandIn.Token, StandIn.ApiKey);
            using var program = new ProgramProcess(ws.Dir, ["--bot", "f", "--headless", "--no-update-check"]);
            program.WaitFor(expected);
            program.Sigterm();
            program.WaitForExit();
        }
    }
}
