/*
 * Drives the bot console command in process. Each test makes a Workspace, writes bot scripts with
 * or without credentials into its bots folder, runs commands through ws.Run and checks the Turkish
 * output, then inspects BotRegistry and each bot's log directly. Timing cases poll with
 * Wait.Until, and the fixed sleeps are there only to show that something did not happen.
 */
using Xunit;
using Zalrerel.BotManager.Core.Runtime;

namespace Zalrerel.BotManager.Tests;

/// <summary>The 'bot' console command and the SDK, through CommandProcessor, BotRegistry and BotRuntime, with no server.</summary>
public class BotCommandTests
{
    /// <summary>
    /// The raw string has two dollar signs, so single braces stay literal JavaScript and only name,
    /// version and body are filled in; body lands inside the constructor after super().
    /// </summary>
    private static string Bot(string body, string name = "x", string version = "1.0.0") => $$"""
        class B extends VoxBot {
            constructor() {
                super({ name: '{{name}}', version: '{{version}}', description: 'deneme' });
                {{body}}
            }
        }
        module.exports = B;
        """;

    [Fact]
    public void Bot_new_writes_a_template_that_loads()
    {
        using var ws = new Workspace();
        // The name 1x and a missing name both get the usage line.
        Assert.Contains("Kullanım: bot new <isim>", ws.Run("bot new 1x"));
        Assert.Contains("Kullanım: bot new <isim>", ws.Run("bot new"));

        ws.Run("bot new my-bot");
        // The class name comes from the file name: my-bot becomes My_bot, with the hyphen replaced
        // and the first letter capitalised.
        var script = File.ReadAllText(Path.Combine(ws.BotsDir, "my-bot.js"));
        Assert.Contains("class My_bot extends VoxBot", script);
        Assert.Contains("module.exports = My_bot;", script);
        // Besides the script, bot new writes a credentials JSON holding a placeholder token and a
        // voxbot.d.ts type declaration in the same folder.
        Assert.Contains("BOT_TOKEN_BURAYA", File.ReadAllText(Path.Combine(ws.BotsDir, "my-bot.json")));
        Assert.Contains("declare class VoxBot", File.ReadAllText(Path.Combine(ws.BotsDir, "voxbot.d.ts")));
        // A second bot new with the same name reports that the script already exists. Before it is
        // loaded, list shows the bot as a plain entry.
        Assert.Contains("my-bot.js zaten var.", ws.Run("bot new my-bot"));
        Assert.Contains("  - my-bot", ws.Run("bot list"));

        var loaded = ws.Run("bot load my-bot");
        Assert.Contains("Bot yüklendi: my-bot", loaded);
        // The template loads with exactly one command. It is listed as /bot:name, the usage, two
        // spaces, the description and the cooldown in seconds in parentheses.
        Assert.Contains("Komutlar:    1", loaded);
        Assert.Contains("/my-bot:ping [metin]  Pong ile yanıt verir. (3 sn)", ws.Run("bot commands my-bot"));
        Assert.Contains(" -> my-bot [YÜKLENDİ]", ws.Run("bot list"));
    }

    [Fact]
    public void Bot_load_reports_credentials_script_and_export_errors()
    {
        // A Sandbox.TimeoutMs of 500 stops the endless script after half a second so that it can
        // be reported.
        using var ws = new Workspace(new { Sandbox = new { TimeoutMs = 500 } });
        ws.WriteBot("nocreds", Bot(""), token: null);
        // Each script fails at a different stage: a syntax error, the timeout, an export that is
        // not a class, a class not derived from VoxBot, and a constructor that throws.
        ws.WriteBot("broken", "class B extends VoxBot { constructor( {");
        ws.WriteBot("endless", "while (true) {}");
        ws.WriteBot("plain", "module.exports = 42;");
        ws.WriteBot("notvox", "module.exports = class { };");
        ws.WriteBot("throws", Bot("throw new Error('kurulamadı');"));

        Assert.Contains("Bot token veya API key eksik.", ws.Run("bot load nocreds"));
        Assert.Contains("Bot yüklenemedi: broken.js: SyntaxError", ws.Run("bot load broken"));
        Assert.Contains("Sonsuz döngü olabilir.", ws.Run("bot load endless"));
        Assert.Contains("module.exports bir bot sınıfı", ws.Run("bot load plain"));
        Assert.Contains("VoxBot'tan türemeli", ws.Run("bot load notvox"));
        Assert.Contains("kurulamadı", ws.Run("bot load throws"));
        Assert.Contains("'yok' adında bot yok", ws.Run("bot load yok"));
        // None of the failed loads leaves an entry in BotRegistry.
        Assert.Empty(BotRegistry.All);
    }

    [Fact]
    public void Bot_commands_status_and_logs()
    {
        using var ws = new Workspace();
        // x registers two commands, one of them owner-only with a 10 second cooldown. It also
        // writes one log line and one warn line while loading.
        ws.WriteBot("x", Bot("""
            this.command('ping', { usage: '[metin]', description: 'yanıtlar' }, () => {});
            this.command('ban', { usage: '<kişi>', description: 'atar', ownerOnly: true, cooldown: 10 }, () => {});
            console.log('merhaba', { a: 1 });
            console.warn('dikkat');
            """));
        ws.WriteBot("bare", Bot(""));
        ws.Load("x");
        ws.Load("bare");

        var commands = ws.Run("bot commands x");
        Assert.Contains("[x] komutları:", commands);
        Assert.Contains("/x:ping [metin]  yanıtlar", commands);
        // ownerOnly shows as sahip, and a cooldown of 10 shows as 10 sn, inside the parentheses
        // after the description.
        Assert.Contains("/x:ban <kişi>  atar (sahip, 10 sn)", commands);
        Assert.Contains("this.command() ile kayıtlı komut yok", ws.Run("bot commands bare"));

        var status = ws.Run("bot status x");
        Assert.Contains("[x] Loaded", status);
        Assert.Contains("bağlantı: 0 | hata: 0", status);
        // A named status shows only that bot. With no name, every loaded bot is listed, bare
        // included.
        Assert.DoesNotContain("[bare]", status);
        Assert.Contains("[bare] Loaded", ws.Run("bot status"));

        // The trailing 1 limits logs to the latest line. The warn came after the log, so only
        // [WARN] dikkat is left. The full log renders the object argument as JSON.
        var logs = ws.Run("bot logs x 1");
        Assert.Contains("[WARN] dikkat", logs);
        Assert.DoesNotContain("merhaba", logs);
        Assert.Contains("[LOG] merhaba {\"a\":1}", ws.Run("bot logs x"));
    }

    [Fact]
    public void Bot_reload_and_unload()
    {
        using var ws = new Workspace();
        ws.WriteBot("x", Bot(""));
        ws.Load("x");
        // The file is rewritten with version 2.0.0, so the reload can be seen to read the file
        // again.
        ws.WriteBot("x", Bot("", version: "2.0.0"));
        Assert.Contains("Ad / Sürüm:  x 2.0.0", ws.Run("bot reload x"));

        // Unload removes the bot from BotRegistry, and status then reports that no bot is loaded.
        Assert.Contains("'x' kaldırıldı.", ws.Run("bot unload x"));
        Assert.Null(BotRegistry.Get("x"));
        Assert.Contains("Yüklü bot yok.", ws.Run("bot status"));
    }

    [Fact]
    public void Bot_watch_reloads_on_save_until_unwatched()
    {
        using var ws = new Workspace();
        ws.WriteBot("x", Bot(""));
        ws.Load("x");
        Assert.Contains("'x' izleniyor", ws.Run("bot watch x"));
        Assert.Contains("[izleniyor]", ws.Run("bot list"));

        // Saving a watched file triggers a reload with no command; the poll waits for the new
        // version.
        ws.WriteBot("x", Bot("", version: "2.0.0"));
        Wait.Until(() => BotRegistry.Get("x")?.Info.Version == "2.0.0", "reload on save");
        Assert.Contains("[x] Dosya değişti, yeniden yükleniyor...", ws.Output);

        Assert.Contains("'x' izlenmiyor.", ws.Run("bot unwatch x"));
        Assert.Contains("'x' zaten izlenmiyordu.", ws.Run("bot unwatch x"));
        ws.WriteBot("x", Bot("", version: "3.0.0"));
        // After unwatch, a later save must not reload. The sleep gives a watcher that is still
        // active time to act, and the version has to stay 2.0.0.
        Thread.Sleep(1500);
        Assert.Equal("2.0.0", BotRegistry.Get("x")!.Info.Version);
    }

    [Fact]
    public void V1_bot_loads_in_compatibility_mode_with_credentials_from_the_script()
    {
        using var ws = new Workspace();
        // This v1 bot exports a plain object carrying its own bot_token and api_key, and its JSON
        // file has none, so load takes the script's values.
        ws.WriteBot("old", """
            module.exports = {
                name: 'eski', version: '0.9', bot_token: 'tok-123456789', api_key: 'key-1',
                onStop: function () { console.log('durdu ' + (typeof this.sendMessage)); }
            };
            """, token: null);

        var loaded = ws.Run("bot load old");
        Assert.Contains("Kimlik bilgileri JS dosyasından okundu.", loaded);
        Assert.Contains("Ad / Sürüm:  eski 0.9", loaded);
        Assert.Contains("(v1 tarzı bot, uyumluluk modu)", loaded);
        // Token masking keeps the first four and the last four characters: tok-123456789 is shown
        // as tok-****6789.
        Assert.Contains("tok-****6789  (kaynak: JS dosyası (eski yöntem))", loaded);
        var bot = BotRegistry.Get("old")!;
        // Credentials read from the script stay out of Info.BotToken and are exposed through
        // Credentials.
        Assert.Null(bot.Info.BotToken);
        Assert.Equal("key-1", bot.Credentials.ApiKey);

        ws.Run("bot unload old");
        // Unload calls onStop. There, typeof this.sendMessage logs function, so the v1 object has
        // SDK methods reachable through this.
        Assert.Contains("[LOG] durdu function", ws.LogOf("old"));
    }

    [Fact]
    public void Timers_fire_once_or_until_cleared()
    {
        using var ws = new Workspace();
        // setTimeout passes its extra arguments to the callback, a cleared timeout never fires,
        // and the interval clears itself on its third tick.
        ws.WriteBot("x", Bot("""
            setTimeout((a, b) => console.log('bir kez ' + a + b), 10, 'x', 'y');
            const never = setTimeout(() => console.log('asla'), 100);
            clearTimeout(never);
            let n = 0;
            const id = setInterval(() => { n++; console.log('tik ' + n); if (n === 3) clearInterval(id); }, 20);
            """));
        var bot = ws.Load("x");

        Wait.Until(() => ws.LogOf("x").Contains("tik 3"), "three ticks");
        // With a 20 ms interval, another 300 ms would show several more ticks if clearInterval had
        // not taken effect.
        Thread.Sleep(300);
        var log = ws.LogOf("x");
        Assert.Contains("bir kez xy", log);
        Assert.DoesNotContain("tik 4", log);
        Assert.DoesNotContain("asla", log);
        // Fired one-shot timers and cleared timers both drop out of ActiveTimers.
        Assert.Equal(0, bot.ActiveTimers);
    }

    [Fact]
    public void Fetch_promise_settles_with_the_host_reply()
    {
        using var ws = new Workspace();
        // An ftp address is refused. The promise still resolves, not rejects, with ok false,
        // status 0 and an error text.
        ws.WriteBot("x", Bot("""
            fetch('ftp://example.org/a').then(r => console.log('sonuç ' + r.ok + ' ' + r.status + ' ' + r.error));
            """));
        ws.Load("x");
        Wait.Until(() => ws.LogOf("x").Contains("sonuç false 0 Geçersiz adres"), "fetch result");
    }

    [Fact]
    public void State_values_round_trip_through_JSON_and_persist()
    {
        using var ws = new Workspace();
        // The third argument to state.set names a section. Keys with no section land in
        // general.json and 'other' lands in other.json. clear('trash') removes that section, so no
        // trash.json is written.
        ws.WriteBot("x", Bot("""
            state.set('obj', { a: [1, 'iki', null], b: true });
            state.set('n', 3.5);
            state.set('gone', 1);
            state.remove('gone');
            state.set('k', 'v', 'other', true);
            state.set('tmp', 1, 'trash', true);
            state.clear('trash');
            console.log('anahtarlar ' + JSON.stringify(state.keys()) + ' ' + JSON.stringify(state.get('obj')) + ' ' + state.get('yok'));
            state.save();
            """));
        ws.Load("x");
        // After the remove, keys() lists only obj and n from the default section, and a missing
        // key reads as undefined.
        Assert.Contains("anahtarlar [\"obj\",\"n\"] {\"a\":[1,\"iki\",null],\"b\":true} undefined", ws.LogOf("x"));
        var dir = Path.Combine(ws.Dir, "states", "x");
        Assert.True(File.Exists(Path.Combine(dir, "general.json")));
        Assert.True(File.Exists(Path.Combine(dir, "other.json")));
        Assert.False(File.Exists(Path.Combine(dir, "trash.json")));
        ws.Run("bot unload x");

        // A new script under the same name reads the saved files back: 3.5 times 2 gives 7, a[1]
        // is iki, and k from the other section is v.
        ws.WriteBot("x", Bot("""
            console.log('okunan ' + state.get('n') * 2 + ' ' + state.get('obj').a[1] + ' ' + state.get('k', 'other'));
            """));
        ws.Load("x");
        Assert.Contains("okunan 7 iki v", ws.LogOf("x"));
    }

    [Fact]
    public void Throwing_handler_counts_as_a_script_error_and_a_rejection_is_logged()
    {
        using var ws = new Workspace();
        // One timer throws synchronously and the other throws inside an async callback, so its
        // promise rejects.
        ws.WriteBot("x", Bot("""
            setTimeout(() => { throw new Error('patladı'); }, 1);
            setTimeout(async () => { throw new Error('söz bozuldu'); }, 1);
            """));
        var bot = ws.Load("x");

        Wait.Until(() => ws.LogOf("x").Contains("söz bozuldu"), "rejection logged");
        // Only the synchronous throw raises ErrorCount, to 1. The rejection is logged under
        // another label and is not counted.
        Wait.Until(() => bot.ErrorCount == 1, "one script error");
        var log = ws.LogOf("x");
        Assert.Contains("[ERROR] timer: Error: patladı", log);
        Assert.Contains("[ERROR] zamanlayıcı: Error: söz bozuldu", log);
        Assert.Contains("hata: 1", ws.Run("bot status x"));
    }
}
