/*
 * Models card entries read from a JSON array of arrays. CategoryConverter is a separate converter,
 * exposed as a Singleton, that maps each of nine lowercase category strings to a Category value
 * and back, and throws on anything else. Parsing uses the shared Converter.Settings from the
 * APIVersion file.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VivaLauncher.API.Components
{
    public class CardResponse
    {
        [JsonProperty("DirectDownloadURI")]
        public Uri DirectDownloadUri { get; set; }

        [JsonProperty("Thumbnail")]
        public Uri Thumbnail { get; set; }

        [JsonProperty("Type")]
        public TypeEnum Type { get; set; }

        [JsonProperty("Author")]
        public string Author { get; set; }

        [JsonProperty("Version")]
        public long Version { get; set; }

        /// <summary>
        /// Nullable, so a JSON null or a missing Category leaves the property null.
        /// </summary>
        [JsonProperty("Category")]
        public Category? Category { get; set; }

        /// <summary>
        /// The input must be nested arrays, e.g. [[{...},{...}],[{...}]] yields two rows of two
        /// cards and one card.
        /// </summary>
        public static CardResponse[][] CardResponseFromJson(string json) => JsonConvert.DeserializeObject<CardResponse[][]>(json, Converter.Settings);
    }

    internal class CategoryConverter : JsonConverter
    {
        /// <summary>
        /// Covers both Category and Category?, so the same instance serves nullable properties.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(Category) || t == typeof(Category?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            // A JSON null maps to a null Category? and skips the string match.
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            // Matching is exact and case-sensitive: "Shirt" or "shirts" match no case and reach
            // the throw.
            switch (value)
            {
                case "accessories":
                    return Category.Accessories;
                case "jacket":
                    return Category.Jacket;
                case "pants":
                    return Category.Pants;
                case "panty":
                    return Category.Panty;
                case "shirt":
                    return Category.Shirt;
                case "shoes":
                    return Category.Shoes;
                case "skirt":
                    return Category.Skirt;
                case "stockings":
                    return Category.Stockings;
                case "swimsuit":
                    return Category.Swimsuit;
            }
            throw new Exception("Cannot unmarshal type Category");
        }

        /// <summary>
        /// Reverses ReadJson, e.g. Category.Skirt is written as "skirt" and null as JSON null. An
        /// enum value outside the nine listed ends in the exception below.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (Category)untypedValue;
            switch (value)
            {
                case Category.Accessories:
                    serializer.Serialize(writer, "accessories");
                    return;
                case Category.Jacket:
                    serializer.Serialize(writer, "jacket");
                    return;
                case Category.Pants:
                    serializer.Serialize(writer, "pants");
                    return;
                case Category.Panty:
                    serializer.Serialize(writer, "panty");
                    return;
                case Category.Shirt:
                    serializer.Serialize(writer, "shirt");
                    return;
                case Category.Shoes:
                    serializer.Serialize(writer, "shoes");
                    return;
                case Category.Skirt:
                    serializer.Serialize(writer, "skirt");
                    return;
                case Category.Stockings:
                    serializer.Serialize(writer, "stockings");
                    return;
                case Category.Swimsuit:
                    serializer.Serialize(writer, "swimsuit");
                    return;
            }
            throw new Exception("Cannot marshal type Category");
        }

        public static readonly CategoryConverter Singleton = new CategoryConverter();
    }
}
