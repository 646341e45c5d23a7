/*
 * Maps one entry of the downloads JSON array to a version record, and converts whole arrays of
 * such records to and from JSON using the shared Converter.Settings.
 */
using Newtonsoft.Json;


using VivaLauncher;

namespace VivaLauncher.API.Components
{
    public class APIVersion
    {
        [JsonProperty("DirectDownloadURI", NullValueHandling = NullValueHandling.Ignore)]
        public System.Uri DirectDownloadUri { get; set; }

        [JsonProperty("VersionName", NullValueHandling = NullValueHandling.Ignore)]
        public string VersionName { get; set; }

        /// <summary>
        /// The ladders arrive as JSON strings such as "3" and are turned into longs by
        /// ParseStringConverter; a null leaves the property at its default.
        /// </summary>
        [JsonProperty("VersionLadder", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ParseStringConverter))]
        public long VersionLadder { get; set; }

        [JsonProperty("HotfixLadder", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ParseStringConverter))]
        public long HotfixLadder { get; set; }

        /// <summary>
        /// Has no null handling; GetGameUpdates keeps only entries whose value is exactly
        /// "release".
        /// </summary>
        [JsonProperty("Type")]
        public string Type { get; set; }

        public static APIVersion[] APIVersionFromJson(string json) => JsonConvert.DeserializeObject<APIVersion[]>(json, Converter.Settings);
    }

    public static class Serialize
    {
        public static string APIVersionToJson(this APIVersion[] self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }
}
