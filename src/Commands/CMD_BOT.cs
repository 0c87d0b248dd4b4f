/*
 * Console front end for the bot registry. Execute reads a subcommand and an optional bot name, and
 * most subcommands pass the name through WithNames or WithName. These turn 'all', an empty name or
 * a single name into one action call per bot, choosing from either the bots loaded in the registry
 * or the bot names found on disk. Async registry calls are waited on synchronously, so each
 * console command returns only after the registry has finished. New writes a script from an
 * embedded template, plus a credentials file and typing definitions.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Zalrerel.BotManager.Core.Abstract;
using Zalrerel.BotManager.Core.Classes;
using Zalrerel.BotManager.Core.Runtime;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Commands;

/// <summary>
/// Çalışma zamanı botlarını yönetir — asıl komut budur.
///
/// Yeni bir bot yazmak için tek dosya yeter: bot-definitions/&lt;ad&gt;.js
/// Dosyayı değiştirmek, programı yeniden başlatmadan uygular.
///   bot                  → yardım
///   bot list             → yüklü botlar
///   bot load &lt;ad&gt;         → dosyadan okuyup ekler
///   bot start &lt;ad|all&gt;    → bağlı çalışır; 'bot start all' yüklü olup çalışmayanların hepsi
///   bot stop &lt;ad|all&gt;     → durdurur
///   bot reload &lt;ad&gt;       → dosyayı yeniden okur
///   bot commands &lt;ad&gt;     → kayıtlı komutlarını gösterir
///   bot logs &lt;ad&gt; [sayı]  → bugünkü log satırları
///   bot watch &lt;ad&gt;        → .js kaydedilince otomatik yeniden yükler
///   bot new &lt;ad&gt;          → bot-definitions altına iskelet .js üretir
/// </summary>
internal class CMD_BOT : VoxCommand
{
    public CMD_BOT()
    {
        CMD_Name = "bot";
    }

    public override void Execute(string[] args)
    {
        // A missing subcommand becomes an empty string, which reaches the default branch and
        // prints help.
        var sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        var name = args.Length > 1 ? args[1] : null;
        switch (sub)
        {
            case "list":
                List();
                break;
            case "load":
                // load goes through WithName only, so 'all' has no special meaning here and is
                // passed on as a literal name.
                WithName(name, n => BotRegistry.LoadAsync(n).GetAwaiter().GetResult());
                break;
            case "start":
            case "activate":
                // onlyLoaded: false makes 'all' mean loaded bots that are not active, and lets an
                // empty name fall back to the single bot file on disk.
                WithNames(name, n =>
                    {
                        if (BotRegistry.StartAsync(n).GetAwaiter().GetResult())
                            CommandProcessor.SuccessMessage(
                                $">>> '{n}' arka planda çalışıyor. Konsol kullanılabilir (durdurmak için: bot stop {n}).");
                    },
                    onlyLoaded: false);
                break;
            case "stop":
                WithNames(name, n => BotRegistry.StopAsync(n).GetAwaiter().GetResult(), onlyLoaded: true);
                break;
            case "reload":
                WithNames(name, n => BotRegistry.ReloadAsync(n).GetAwaiter().GetResult(), onlyLoaded: true);
                break;
            case "unload":
                WithNames(name, n => BotRegistry.UnloadAsync(n).GetAwaiter().GetResult(), onlyLoaded: true);
                break;
            case "status":
                Status(name);
                break;
            case "commands":
                Commands(name);
                break;
            case "logs":
                // Defaults to 30 lines when the count is missing or not a number; Logs later
                // clamps it to 1–500.
                int lines = args.Length > 2 && int.TryParse(args[2], out var l) ? l : 30;
                Logs(name, lines);
                break;
            case "watch":
                Watch(name, true);
                break;
            case "unwatch":
                Watch(name, false);
                break;
            case "new":
                New(name);
                break;
            default:
                CommandProcessor.WarningMessage(Help());
                break;
        }
    }

    // ---------------- ortak çözümleme ----------------

    private static void WithName(string? name, Action<string> action)
    {
        // With no name, the choice comes from bot files on disk, not from loaded bots. Exactly one
        // file selects it; none or several report an error and run nothing.
        if (string.IsNullOrEmpty(name))
        {
            var available = BotRegistry.AvailableBotNames().ToList();
            if (available.Count == 1) // tek bot varsa seçimi sormaya gerek yok
            {
                CommandProcessor.InfoMessage($"Diskte yalnız '{available[0]}' var, o seçildi.");
                name = available[0];
            }
            else
            {
                CommandProcessor.ErrorMessage(available.Count == 0
                    ? $"'{AppSettings.Current.BotsDirectory}' klasöründe bot yok. Yeni bot için: bot new <isim>"
                    : "Birden fazla bot var, hangisi? Örnek: bot load <isim>");
                if (available.Count > 1) List();
                return;
            }
        }
        // A given name is passed on unchecked; the action decides what happens when no such bot
        // exists.
        action(name);
    }

    /// <summary>
    /// 'bot start all' / 'bot stop all' — hangisi uygun olarak filtrelenir
    /// (start: yüklü-fakat-çalışmayanlar; stop: yüklü hepsi).
    /// </summary>
    private static void WithNames(string? name, Action<string> action, bool onlyLoaded)
    {
        // Matches 'all' in any casing. With onlyLoaded the action runs on every loaded bot,
        // otherwise only on loaded bots whose IsActive is false; an empty selection only warns.
        if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
        {
            var names = onlyLoaded
                ? BotRegistry.All.Select(b => b.Name).ToList()
                : BotRegistry.All.Where(b => !b.IsActive).Select(b => b.Name).ToList();
            if (names.Count == 0)
                CommandProcessor.WarningMessage(onlyLoaded
                    ? "Yüklü bot yok."
                    : "Başlatılacak yüklü bot yok (önce bot load).");
            foreach (var n in names) action(n);
            return;
        }

        // yüklü botlar üzerinde çalışan alt komutlarda ad boşken: yüklü bot tek tane ise o; değilse sormak gerek
        if (string.IsNullOrEmpty(name) && onlyLoaded)
        {
            var loaded = BotRegistry.All.ToList();
            if (loaded.Count == 1) { action(loaded[0].Name); return; }
            CommandProcessor.ErrorMessage(loaded.Count == 0
                ? "Yüklü bot yok."
                : "Birden fazla bot yüklü, hangisi? (ya da 'all')");
            return;
        }
        // Reached with an explicit name, or with an empty name when onlyLoaded is false; WithName
        // then resolves it against the disk list.
        WithName(name, action);
    }

    // ---------------- alt komutlar ----------------

    private static void List()
    {
        var available = BotRegistry.AvailableBotNames().ToList();
        if (available.Count == 0)
        {
            CommandProcessor.WarningMessage(
                $"'{AppSettings.Current.BotsDirectory}' klasöründe bot yok. Yeni bot için: bot new <isim>");
            return;
        }

        CommandProcessor.SuccessMessage("=== Botlar ===");
        // Rows follow the disk list: a loaded bot gets an arrow and a status tag, a bot only on
        // disk gets a plain dash row.
        foreach (var n in available)
        {
            var b = BotRegistry.Get(n);
            // Any status not listed here falls through to the stopped tag.
            var state = b == null ? "" : b.Status switch
            {
                BotStatus.Running => " [AKTİF]",
                BotStatus.Reconnecting => " [YENİDEN BAĞLANIYOR]",
                BotStatus.Starting => " [BAŞLIYOR]",
                BotStatus.Loaded => " [YÜKLENDİ]",
                BotStatus.Failed => " [HATA]",
                _ => " [DURDU]"
            };
            var watched = BotRegistry.IsWatched(n) ? " [izleniyor]" : "";
            if (b != null) CommandProcessor.InfoMessage($" -> {n}{state}{watched}");
            else CommandProcessor.PlainMessage($"  - {n}");
        }
    }

    private static void Status(string? name)
    {
        // An empty name shows every loaded bot; a given name matches case-insensitively and must
        // already be loaded.
        var list = string.IsNullOrEmpty(name)
            ? BotRegistry.All.ToList()
            : BotRegistry.All.Where(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (list.Count == 0)
        {
            CommandProcessor.WarningMessage("Yüklü bot yok.");
            return;
        }
        foreach (var b in list)
        {
            // Uptime appears only for an active bot with a start time, formatted days.hh:mm:ss.
            // For example, 1 day 2 h 3 min 4 s prints 1.02:03:04.
            var up = b.StartedAt.HasValue && b.IsActive
                ? (DateTime.Now - b.StartedAt.Value).ToString(@"d\.hh\:mm\:ss") : "-";
            CommandProcessor.SuccessMessage($"[{b.Name}] {b.Status}{(string.IsNullOrEmpty(b.StatusDetail) ? "" : " — " + b.StatusDetail)}");
            CommandProcessor.PlainMessage($"   çalışma süresi: {up} | bağlantı: {b.ConnectCount} | hata: {b.ErrorCount}");
            CommandProcessor.PlainMessage($"   bekleyen olay: {b.PendingEvents} | sıradaki mesaj: {b.PendingMessages} | zamanlayıcı: {b.ActiveTimers}");
            CommandProcessor.PlainMessage($"   log: {b.Logger.CurrentFile}");
        }
    }

    private static void Commands(string? name)
    {
        WithNames(name, n =>
        {
            var b = BotRegistry.Get(n);
            if (b == null) { CommandProcessor.WarningMessage($"'{n}' yüklü değil."); return; }
            // CommandsJson yields JSON array text or null, and null is treated as an empty array.
            var json = b.CommandsJson();
            var cmds = json == null ? new JArray() : JArray.Parse(json);
            if (cmds.Count == 0)
            {
                CommandProcessor.InfoMessage($"[{n}] this.command() ile kayıtlı komut yok (onCommand kullanıyor olabilir).");
                return;
            }
            CommandProcessor.SuccessMessage($"[{n}] komutları:");
            foreach (var c in cmds)
            {
                var extras = new List<string>();
                if ((bool?)c["ownerOnly"] == true) extras.Add("sahip");
                // A missing cooldown casts to null, which is not greater than 0. ownerOnly true
                // with cooldown 5 appends " (sahip, 5 sn)".
                if ((int?)c["cooldown"] > 0) extras.Add($"{c["cooldown"]} sn");
                CommandProcessor.PlainMessage(
                    $"   /{n}:{c["name"]} {c["usage"]}  {c["description"]}{(extras.Count > 0 ? " (" + string.Join(", ", extras) + ")" : "")}");
            }
        }, onlyLoaded: true);
    }

    private static void Logs(string? name, int lines)
    {
        // "all" takes every loaded bot, running or not; a single name need not be loaded.
        WithNames(name, n =>
        {
            var b = BotRegistry.Get(n);
            // A bot that is not loaded still has its log read, through a new logger on the logs
            // directory.
            var logger = b?.Logger ?? new BotLogger(AppSettings.Current.LogsDirectory, n);
            // For example, 1000 is cut to 500, and 0 or a negative count is raised to 1.
            var tail = logger.Tail(Math.Clamp(lines, 1, 500)).ToList();
            if (tail.Count == 0)
                CommandProcessor.InfoMessage($"[{n}] Bugün log yok.");
            else
                foreach (var line in tail) CommandProcessor.PlainMessage(line);
        }, onlyLoaded: string.Equals(name, "all", StringComparison.OrdinalIgnoreCase));
    }

    private static void Watch(string? name, bool on)
    {
        WithName(name, n =>
        {
            if (on)
            {
                // A false result from Watch is reported as the bot not being found.
                if (BotRegistry.Watch(n))
                    CommandProcessor.SuccessMessage($"'{n}' izleniyor: dosya kaydedilince otomatik yeniden yüklenir.");
                else
                    CommandProcessor.ErrorMessage($"'{n}' bulunamadı.");
            }
            else
            {
                CommandProcessor.InfoMessage(BotRegistry.Unwatch(n)
                    ? $"'{n}' izlenmiyor."
                    : $"'{n}' zaten izlenmiyordu.");
            }
        });
    }

    private static void New(string? name)
    {
        // The name must start with a letter and be 2–32 characters of letters, digits, '_' or '-',
        // so a single letter is rejected.
        if (string.IsNullOrWhiteSpace(name) || !Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_-]{1,31}$"))
        {
            CommandProcessor.ErrorMessage("Kullanım: bot new <isim>   (harfle başlamalı; harf, rakam, _ ve - içerebilir)");
            return;
        }
        var dir = AppSettings.Current.BotsDirectory;
        Directory.CreateDirectory(dir);
        var scriptPath = Path.Combine(dir, name + ".js");
        var credPath = Path.Combine(dir, name + ".json");
        // An existing script stops the command before anything is written.
        if (File.Exists(scriptPath)) { CommandProcessor.ErrorMessage($"{scriptPath} zaten var."); return; }

        // sınıf adı: ilk harf büyük, - alt çizgiye
        var className = char.ToUpperInvariant(name[0]) + name[1..].Replace("-", "_");
        // For example, 'my-bot' gives class My_bot; each placeholder is replaced wherever it
        // appears in the template.
        File.WriteAllText(scriptPath, ReadResource("bot-template.js")
            .Replace("__BOT_NAME__", name)
            .Replace("__CLASS_NAME__", className));
        // An existing credentials file is kept so stored tokens survive, while the typings file
        // below is rewritten every time.
        if (!File.Exists(credPath)) BotCredentials.WriteTemplate(credPath);
        var dts = Path.Combine(dir, "voxbot.d.ts");
        File.WriteAllText(dts, ReadResource("voxbot.d.ts"));
        CommandProcessor.SuccessMessage($"Oluşturuldu: {scriptPath}");
        CommandProcessor.SuccessMessage($"Oluşturuldu: {credPath}  <- bot token ve API key'i buraya yazın (developer.zalrerel.com)");
        CommandProcessor.InfoMessage($"VS Code otomatik tamamlama için: {dts}");
        CommandProcessor.InfoMessage($"Sonra: bot start {name}   (geliştirirken: bot watch {name})");
    }

    /// <summary>Yayımlanan paketteki gömülü kaynaklardan okur.</summary>
    internal static string ReadResource(string fileName)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames()
                          .First(n => n.EndsWith(fileName, StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(resource)!;
        using var r = new StreamReader(stream);
        return r.ReadToEnd();
    }

    public override string Help()
    {
        return "bot list | load <ad> | start <ad|all> | stop <ad|all> | reload <ad> | unload <ad>\n" +
               "    status [ad] | commands <ad> | logs <ad> [satır] | watch <ad> | unwatch <ad> | new <ad>";
    }
}
