/*
 * Holds the metadata a bot script reports when loaded, mapped from snake_case JSON keys; the
 * runtime copies the token and key elsewhere and then clears them here.
 */
using Newtonsoft.Json;

namespace Zalrerel.BotManager.Core.Runtime;

internal sealed class BotInfo
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("version")] public string Version { get; set; } = "0.0.0";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("bot_token")] public string? BotToken { get; set; }
    [JsonProperty("api_key")] public string? ApiKey { get; set; }
    [JsonProperty("commands")] public int Commands { get; set; }
    [JsonProperty("legacy")] public bool Legacy { get; set; }
}
