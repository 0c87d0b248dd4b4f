using System.Runtime.InteropServices;
using Zalrerel.BotManager.Core.Runtime;
using Zalrerel.BotManager.Core.Update;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core
{
    /// <summary>
    /// Startup sequence and a single shutdown path shared by Ctrl+C, SIGTERM, ProcessExit and
    /// commands.
    /// </summary>
    internal static class Bootstrap
    {
        /// <summary>
        /// Volatile because signal handlers set it while the prompt loop reads it on another
        /// thread.
        /// </summary>
        internal static volatile bool MustExit;
        private static readonly ManualResetEventSlim ShutdownSignal = new(false);
        /// <summary>
        /// Starts at 0; Shutdown swaps it to 1 so cleanup runs only once.
        /// </summary>
        private static int _shutdownStarted;
        /// <summary>
        /// Kept in a static field so the registration stays alive; once it is disposed or
        /// collected, the handler is removed.
        /// </summary>
        private static PosixSignalRegistration? _sigtermRegistration;
        /// <summary>
        /// The --headless flag. The signal handlers follow it rather than CommandProcessor.Headless,
        /// which redirected output also sets while the prompt still reads stdin.
        /// </summary>
        private static bool _headless;

        /// <summary>
        /// Desteklenen parametreler:
        ///   --bot &lt;ad&gt;[,&lt;ad&gt;]   başlangıçta bu botları aç
        ///   --headless            konsolsuz çalış (sunucu/systemd); stdin konsolu okunmaz
        ///   --watch               verilen botların exe'lerini izle, değişince yeniden başlat
        ///   --no-update-check     bu çalıştırmada güncelleştirme kontrolünü atla (açılış + zamanlanmış)
        /// </summary>
        public static int Run(string[] args)
        {
            var preload = new List<string>();
            // Only the flags added here carry over to the relaunched version; --bot, handshake and
            // signing options are not added.
            var respawnArgs = new List<string>();
            bool headless = false, watch = false, updateCheck = true;
            string? handshake = null;
            string? signTarget = null;
            string? signKey = null;

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // The "when" guards send an option with no value to default, which reports it
                    // as unknown and exits with 2.
                    case "--bot" when i + 1 < args.Length:
                        preload.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                        break;
                    case "--headless":          headless = true;     respawnArgs.Add(args[i]); break;
                    case "--watch":             watch = true;        respawnArgs.Add(args[i]); break;
                    case "--no-update-check":   updateCheck = false; respawnArgs.Add(args[i]); break;
                    case "--update-handshake" when i + 1 < args.Length:
                        handshake = args[++i]; break;
                    // Returns during parsing, so any options after it are never read.
                    case "--rollback":          return UpdateService.ManualRollback();
                    // Also exits during parsing; GenerateKey throws if the key file already
                    // exists.
                    case "--generate-update-key" when i + 1 < args.Length:
                        string pub = ReleaseSigning.GenerateKey(args[++i]);
                        // args[i] is the key path here, because i was advanced above.
                        Console.WriteLine($"Gizli anahtar: {Path.GetFullPath(args[i])}  (YEDEKLEYİN, kimseyle paylaşmayın, repoya koymayın)");
                        Console.WriteLine("Açık anahtar (Core/Update/UpdateKeys.cs içine):");
                        Console.WriteLine(pub);
                        return 0;
                    case "--sign-manifest" when i + 1 < args.Length:
                        signTarget = args[++i];
                        break;
                    case "--key" when i + 1 < args.Length:
                        signKey = args[++i];
                        break;
                    case "--help" or "-h":
                        Console.WriteLine("Kullanım: Zalrerel.BotManager [--bot <ad>[,<ad>]] [--headless] [--watch] [--no-update-check] [--rollback]");
                        return 0;
                    default:
                        Console.Error.WriteLine($"Bilinmeyen parametre: {args[i]} (--help)");
                        return 2;
                }
            }

            // Signing mode exits before settings load or handlers register; --key takes precedence
            // over the environment variable.
            if (signTarget != null)
            {
                string? key = signKey ?? Environment.GetEnvironmentVariable("ZALREREL_UPDATE_KEY");
                if (string.IsNullOrEmpty(key)) { Console.Error.WriteLine("--key <gizli-anahtar.pem> ya da ZALREREL_UPDATE_KEY gerekli."); return 2; }
                Console.WriteLine($"İmzalandı: {ReleaseSigning.Sign(signTarget, key)}");
                return 0;
            }

            // Redirected output switches only the message format; the mode chosen below still
            // follows the --headless flag.
            CommandProcessor.Headless = headless || Console.IsOutputRedirected;
            _headless = headless;

            if (!CommandProcessor.Headless)
            {
                // Title and Clear can throw when no real console is attached; this is cosmetic, so
                // the failure is ignored.
                try { Console.Title = Config.APPNAME + " " + Config.VERSION; Console.Clear(); } catch { }
            }

            // Load also sets AppSettings.Current, so it has to run before anything reads settings.
            Directory.CreateDirectory(AppSettings.Load().BotsDirectory);

            // Registered before bots start, so a signal during startup still goes through
            // Shutdown.
            RegisterShutdownHandlers();
            CommandManager.RegisterAllCommands();

            foreach (var bot in preload)
            {
                // Bots start one at a time in the given order; a watch is attached only to bots
                // that started.
                if (BotRegistry.StartAsync(bot).GetAwaiter().GetResult() && watch)
                    BotRegistry.Watch(bot);
            }

            // El sıkışma: yeni yürütülebilir GERÇEKTEN başlamış oldu — eski sürüm şimdi çıkabilir.
            UpdateService.CompleteHandshake(handshake);
            // --no-update-check skips only the scheduling; the handshake above still completes.
            if (updateCheck)
                UpdateService.Start(respawnArgs.ToArray(), headless);

            if (headless)
            {
                // Headless mode with no bots still waits for a signal rather than exiting.
                if (preload.Count == 0)
                    CommandProcessor.WarningMessage("--headless ile en az bir --bot verilmeli.");
                CommandProcessor.InfoMessage($"{Config.APPNAME} {Config.VERSION} konsolsuz modda çalışıyor. Durdurmak için Ctrl+C / SIGTERM.");
                WaitForShutdown();
            }
            else
            {
                CommandProcessor.RunInteractive();
            }

            // Reached after the prompt loop ends or the wait is released; later Shutdown calls
            // return at once.
            Shutdown();
            return 0;
        }

        internal static void WaitForShutdown() => ShutdownSignal.Wait();

        private static void RegisterShutdownHandlers()
        {
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling stops the runtime from terminating the process on the spot.
                e.Cancel = true; // çökertme, zarifçe kapat
                CommandProcessor.WarningMessage("\n[Ctrl+C] Botlar kapatılıyor...");
                ShutdownOnSignal();
            };
            _sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                // Cancelling the default termination; the rest goes as for Ctrl+C.
                ctx.Cancel = true;
                ShutdownOnSignal();
            });
            // Çoklu çıkış yolları (komut, WaitForShutdown sonrası, ProcessExit) tek seferlik
            // cleanup'tan geçer — çift dispose/boşta tik dertlerini önler.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
        }

        /// <summary>
        /// Shared by Ctrl+C and SIGTERM. At the prompt the main thread is blocked in
        /// Console.ReadLine, so this thread shuts down before RequestExit, and a main thread held
        /// after stdin closed cannot race it. In headless mode the main thread's wait is released
        /// instead, and that thread runs Shutdown.
        /// </summary>
        private static void ShutdownOnSignal()
        {
            if (!_headless)
            {
                // stdin'de Console.ReadLine bloklu; temiz çıkış için
                Shutdown();
                // Exit raises ProcessExit; its Shutdown call returns early because this one
                // already ran.
                Environment.Exit(0);
            }
            RequestExit();
        }

        internal static void RequestExit()
        {
            MustExit = true;
            // Releases WaitForShutdown in headless mode and after stdin closes.
            ShutdownSignal.Set();
        }

        private static void Shutdown()
        {
            if (Interlocked.Exchange(ref _shutdownStarted, 1) == 1)
                return;
            // Stopping bots is capped at 10 seconds; a timeout or error still continues the
            // shutdown.
            try { BotRegistry.StopAllAsync().Wait(TimeSpan.FromSeconds(10)); }
            catch { }
            // Bots are still stopped on an update exit; only applying the package is skipped.
            if (_exitingForUpdate) return;   // yerini zaten yeni bot aldı
            // Güncelleme bayrağı: indirilmiş paket varsa exe'nin yerini açılışta değil,
            // kapanışta değiştirir.
            try { UpdateService.ApplyOnExit(); }
            catch { }
            CommandProcessor.SuccessMessage("Görüşürüz ;)");
        }

        /// <summary>Yeni sürüm devralmak üzere bu girişten kapat — Shutdown onu uygulamasın
        /// (yerini yenisi zaten aldı, eski üzerine yazmaya çalışırsa "dosya kilitli" patlar).</summary>
        internal static void ExitForUpdate()
        {
            // Set before Exit so the Shutdown triggered by ProcessExit sees it.
            _exitingForUpdate = true;
            Environment.Exit(0);
        }
        private static volatile bool _exitingForUpdate;
    }
}
