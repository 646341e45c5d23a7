/*
 * Models one entry of the downloads endpoint's JSON array. The two ladder numbers arrive as JSON
 * strings, and ParseStringConverter turns them into long values and back into strings.
 * Converter.Settings is the shared serializer setup, which CardResponse also uses.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using VivaLauncher;

namespace VivaLauncher.API.Components
{
    public class APIVersion
    {
        [JsonProperty("DirectDownloadURI", NullValueHandling = NullValueHandling.Ignore)]
        public Uri DirectDownloadUri { get; set; }

        [JsonProperty("VersionName", NullValueHandling = NullValueHandling.Ignore)]
        public string VersionName { get; set; }

        /// <summary>
        /// The JSON gives this as a string, e.g. "12" becomes 12; a non-numeric value throws during
        /// parsing.
        /// </summary>
        [JsonProperty("VersionLadder", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ParseStringConverter))]
        public long VersionLadder { get; set; }

        [JsonProperty("HotfixLadder", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ParseStringConverter))]
        public long HotfixLadder { get; set; }

        /// <summary>
        /// APIHandler keeps only entries whose value is exactly "release".
        /// </summary>
        [JsonProperty("Type")]
        public string Type { get; set; }

        public static APIVersion[] APIVersionFromJson(string json) => JsonConvert.DeserializeObject<APIVersion[]>(json, Converter.Settings);
    }
    public static class Serialize
    {
        public static string APIVersionToJson(this APIVersion[] self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// Metadata properties such as $type are ignored, and date-like strings stay strings, so
        /// nothing is turned into a DateTime on read.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
        {
            new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
        },
        };
    }

    internal class ParseStringConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(long) || t == typeof(long?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            long l;
            // Accepts integer text only: "12" parses, while "1.5" or "" fail and end in the
            // exception below.
            if (Int64.TryParse(value, out l))
            {
                return l;
            }
            ErrorWindow errorWindow = new ErrorWindow(new Exception("Cannot unmarshal type long. Malformed API response."));
            throw new Exception("Cannot unmarshal type long");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (long)untypedValue;
            // Written back as a string, e.g. 12 becomes "12", so a serialized entry keeps the same
            // shape as the API's JSON.
            serializer.Serialize(writer, value.ToString());
            return;
        }

        public static readonly ParseStringConverter Singleton = new ParseStringConverter();
    }
}
