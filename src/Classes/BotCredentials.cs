/*
 * Works out a bot's token, API key and owner list from three sources in turn. First comes a JSON
 * file named after the bot in the definitions folder. Next come environment variables, which
 * override the token and the key separately. Last come values from the bot script, used only while
 * the result is still incomplete. Source records which source last supplied a value, and
 * WriteTemplate writes the JSON file that the first source reads.
 */
using Newtonsoft.Json;
using Zalrerel.BotManager.Core.Commands;

namespace Zalrerel.BotManager.Core.Classes;

/// <summary>Bir botun bağlantı bilgileri: bot-definitions/&lt;ad&gt;.json</summary>
internal sealed class BotCredentials
{
    [JsonProperty("bot_token")] public string? BotToken { get; set; }
    [JsonProperty("api_key")] public string? ApiKey { get; set; }

    /// <summary>Botun sahipleri (kullanıcı adları).</summary>
    [JsonProperty("owners")] public List<string> Owners { get; set; } = new();

    /// <summary>
    /// Not serialized. It stays empty when no source supplied anything; otherwise it holds the JSON
    /// path or the label of the last source that set a value.
    /// </summary>
    [JsonIgnore] public string Source { get; private set; } = "";

    /// <summary>
    /// Both values must be non-blank; the owner list plays no part.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(BotToken) && !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>
    /// Sıra: 1) bot-definitions/&lt;ad&gt;.json  2) ZALREREL_&lt;AD&gt;_BOT_TOKEN / ZALREREL_&lt;AD&gt;_API_KEY ortam değişkenleri
    /// jsToken/jsApiKey: Geriye dönük uyumluluk için bot belgesinden gelen değerler (son öncelik).
    /// </summary>
    public static BotCredentials Resolve(string botName, string botsDir, string? jsToken, string? jsApiKey)
    {
        var creds = new BotCredentials();

        // 1) Yan yana JSON dosyası
        var jsonPath = Path.Combine(botsDir, botName + ".json");
        if (File.Exists(jsonPath))
        {
            try
            {
                var fromFile = JsonConvert.DeserializeObject<BotCredentials>(File.ReadAllText(jsonPath));
                if (fromFile != null)
                {
                    creds = fromFile;
                    // An explicit "owners": null in the file would leave the list null, so this
                    // keeps it non-null for callers.
                    creds.Owners ??= new List<string>();
                    creds.Source = jsonPath;
                }
            }
            catch (Exception ex)
            {
                // A broken file is reported and skipped, leaving creds empty so environment
                // variables or script values can still complete it.
                CommandProcessor.ErrorMessage($"[{botName}] {jsonPath} okunamadı: {ex.Message}");
            }
        }

        // 2) Ortam değişkenleri — her zaman dosyanın önüne geçer (CI/deploy için)
        var envName = new string(botName.ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        // The name is upper-cased and every character that is not a letter or digit becomes '_'.
        // For example, 'my-bot' reads ZALREREL_MY_BOT_BOT_TOKEN and ZALREREL_MY_BOT_API_KEY.
        var envToken = Environment.GetEnvironmentVariable("ZALREREL_" + envName + "_BOT_TOKEN");
        var envKey = Environment.GetEnvironmentVariable("ZALREREL_" + envName + "_API_KEY");
        if (!string.IsNullOrWhiteSpace(envToken)) { creds.BotToken = envToken; creds.Source = "ortam değişkeni"; }
        if (!string.IsNullOrWhiteSpace(envKey)) { creds.ApiKey = envKey; creds.Source = "ortam değişkeni"; }

        // 3) Son çare: eski yöntem — token JS dosyasının içinde
        if (!creds.IsComplete && !string.IsNullOrWhiteSpace(jsToken) && !string.IsNullOrWhiteSpace(jsApiKey))
        {
            // Fills each value that is null or blank and keeps any already set by the file or
            // environment, so a file token can pair with a script API key.
            creds.BotToken ??= jsToken;
            creds.ApiKey ??= jsApiKey;
            if (string.IsNullOrWhiteSpace(creds.BotToken)) creds.BotToken = jsToken;
            if (string.IsNullOrWhiteSpace(creds.ApiKey)) creds.ApiKey = jsApiKey;
            creds.Source = "JS dosyası (eski yöntem)";
        }

        return creds;
    }

    public static void WriteTemplate(string path)
    {
        var template = new BotCredentials { BotToken = "BOT_TOKEN_BURAYA", ApiKey = "API_KEY_BURAYA" };
        File.WriteAllText(path, JsonConvert.SerializeObject(template, Formatting.Indented));
    }
}
