/*
 * Maps the update endpoint's JSON fields latest_version, download_url and changelog onto
 * properties. A field missing from the JSON stays null.
 */
using Newtonsoft.Json;

namespace GeminiSubtitleTranslator
{
    public class UpdateInfo
    {
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("changelog")]
        public string Changelog { get; set; }
    }

}
