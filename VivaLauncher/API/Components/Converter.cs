/*
 * Holds the serializer settings shared by the API component types, plus a converter that carries
 * long values as JSON strings.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VivaLauncher.API.Components
{
    internal static class Converter
    {
        /// <summary>
        /// Metadata properties such as $type are read as plain data. Date-like strings stay strings
        /// unless the target is a date, in which case the ISO converter assumes UTC for values
        /// without an offset.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            }
        };
    }

    internal class ParseStringConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(long) || t == typeof(long?);

        /// <summary>
        /// Reads the token as a string and parses it with long.TryParse: "42" becomes 42, while
        /// "4.2" or "abc" throws.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (long.TryParse(serializer.Deserialize<string>(reader), out var l))
            {
                return l;
            }
            else
            {
                new ErrorWindow(new Exception("Cannot unmarshal type long. Malformed API response."));
                throw new Exception("Cannot unmarshal type long");
            }
        }

        /// <summary>
        /// Writes 42 as "42", the string form that ReadJson expects.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (long)untypedValue;
            serializer.Serialize(writer, value.ToString());
            return;
        }

        public static readonly ParseStringConverter Singleton = new ParseStringConverter();
    }
}
