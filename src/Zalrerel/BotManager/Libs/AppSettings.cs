/*
 * Loads the application settings from appsettings.json into one process-wide object, with defaults
 * for every section. Load looks beside the executable first and then in the working directory. It
 * falls back to defaults on a read or parse error, and writes a default file when none exists.
 * Normalize then fills null sections so nested settings can be read without null checks, and
 * Current is replaced with the result.
 */
using Newtonsoft.Json;
using Zalrerel.BotManager.Core;

namespace Zalrerel.BotManager.Libs
{
    internal sealed class AppSettings
    {
        public const string FileName = "appsettings.json";

        /// <summary>Çalışan süreç için process genelinde tek örnek.</summary>
        public static AppSettings Current { get; private set; } = new();

        public static AppSettings Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, FileName);
            // The relative FileName resolves against the current working directory, so a file
            // there is used only when none sits beside the executable.
            if (!File.Exists(path)) path = FileName; // cwd'den de bak

            AppSettings settings;
            if (File.Exists(path))
            {
                try
                {
                    // A file holding the JSON literal null deserializes to null and takes the
                    // fallback; keys missing from the file keep the property initialisers'
                    // defaults.
                    settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
                }
                catch (Exception ex)
                {
                    CommandProcessor.ErrorMessage($"[Ayarlar] {path} okunamadı, varsayılanlar kullanılıyor: {ex.Message}");
                    settings = new AppSettings();
                }
            }
            else
            {
                settings = new AppSettings();
                // The default file is written to the working directory rather than the
                // executable's directory, even though the executable's directory is searched
                // first.
                try { File.WriteAllText(FileName, JsonConvert.SerializeObject(settings, Formatting.Indented)); }
                catch { /* salt-okunur dizinler: sorun değil, varsayılanlar geçerli */ }
            }
            settings.Normalize();
            Current = settings;
            return settings;
        }

        private void Normalize()
        {
            // Trailing slashes are stripped and null becomes empty, so a value ending in "//"
            // loses both slashes.
            ApiBaseUrl = (ApiBaseUrl ?? "").TrimEnd('/');
            // An explicit null section in the JSON replaces the initialiser's object, so each
            // section is rebuilt with defaults here.
            Sandbox ??= new SandboxSettings();
            RateLimit ??= new RateLimitSettings();
            Fetch ??= new FetchSettings();
            Reconnect ??= new ReconnectSettings();
            Update ??= new UpdateSettings();
        }

        public string ApiBaseUrl { get; set; } = "https://zalrerel.com";
        public string WebSocketUrl { get; set; } = "wss://ws.zalrerel.com";

        /// <summary>Botların bulunduğu dizin.</summary>
        public string BotsDirectory { get; set; } = "bots";

        public string StatesDirectory { get; set; } = "states";

        public string LogsDirectory { get; set; } = "logs";

        public UpdateSettings Update { get; set; } = new();
        public SandboxSettings Sandbox { get; set; } = new();
        public RateLimitSettings RateLimit { get; set; } = new();
        public FetchSettings Fetch { get; set; } = new();
        public ReconnectSettings Reconnect { get; set; } = new();
    }

    internal sealed class UpdateSettings
    {
        public string Mode { get; set; } = "auto";
        public string ManifestUrl { get; set; } = "https://developer.zalrerel.com/downloads/version.json";
        public int CheckIntervalHours { get; set; } = 6;
        /// <summary>En erken uygulama saati (yerel) — örn. "04:00".</summary>
        public string ApplyAt { get; set; } = "04:00";
    }

    internal sealed class SandboxSettings
    {
        public int TimeoutMs { get; set; } = 5000;
        public int MemoryLimitMb { get; set; } = 128;
        public int MaxStatements { get; set; } = 5_000_000;
        public int RecursionLimit { get; set; } = 256;
    }

    internal sealed class RateLimitSettings
    {
        public int MessagesPerWindow { get; set; } = 5;
        public int WindowSeconds { get; set; } = 5;
        public int MaxQueuedMessages { get; set; } = 50;
    }

    internal sealed class FetchSettings
    {
        public int TimeoutSeconds { get; set; } = 15;
        public int MaxResponseKb { get; set; } = 2048;
        public bool BlockPrivateNetworks { get; set; } = true;
    }

    internal sealed class ReconnectSettings
    {
        public int InitialDelayMs { get; set; } = 1000;
        public int MaxDelayMs { get; set; } = 30000;
    }
}
