/*
 * Shapes of the release manifest JSON, mapped by Newtonsoft.Json with each property bound to a
 * lowercase key and defaulting to empty when absent.
 */
using Newtonsoft.Json;

namespace Zalrerel.BotManager.Core.Update
{
    internal sealed class ReleaseManifest
    {
        [JsonProperty("version")] public string Version { get; set; } = "";
        [JsonProperty("notes")] public string Notes { get; set; } = "";
        [JsonProperty("published")] public string Published { get; set; } = "";
        /// <summary>
        /// Assets is keyed by a string name; each entry carries its download url, a sha256 string
        /// and a byte size.
        /// </summary>
        [JsonProperty("assets")] public Dictionary<string, ReleaseAsset> Assets { get; set; } = new();
        [JsonProperty("url")] public string Url { get; set; } = "";
    }
    internal sealed class ReleaseAsset
    {
        [JsonProperty("url")] public string Url { get; set; } = "";
        [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
        [JsonProperty("size")] public long Size { get; set; }
    }
}
