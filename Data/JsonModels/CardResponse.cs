/*
 * Deserializes card listings from JSON with Newtonsoft.Json into CardResponse objects, grouped as
 * an array of arrays. CardResponseFromJson passes shared settings whose converters turn the
 * lowercase strings used in the JSON for card type and category into TypeEnum and Category values,
 * and back again when writing. JsonProperty pins each key, so JSON names such as "ID" and
 * "DirectDownloadURI" need not match the C# names.
 */
namespace Data.JsonModels
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public partial class CardResponse
    {
        [JsonProperty("ID")]
        public long Id { get; set; }

        [JsonProperty("DownloadCount")]
        public long DownloadCount { get; set; }

        [JsonProperty("FullName")]
        public string FullName { get; set; }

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
        /// A null or absent "Category" leaves this nullable property null, and ClothingCardModel
        /// then keeps CardCategory null.
        /// </summary>
        [JsonProperty("Category", NullValueHandling = NullValueHandling.Ignore)]
        public Category? Category { get; set; }
    }

    public partial class CardResponse
    {
        /// <summary>
        /// Expects the top-level JSON to be an array of arrays of card objects. For example,
        /// [[{...},{...}],[{...}]] gives two inner arrays, holding two cards and one card. Another
        /// shape, or an unknown type or category string, makes deserialization throw.
        /// </summary>
        public static CardResponse[][] CardResponseFromJson(string json) => JsonConvert.DeserializeObject<CardResponse[][]>(json, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// MetadataPropertyHandling.Ignore stops keys such as "$type" being treated as Json.NET
        /// metadata, and DateParseHandling.None keeps date-like strings as strings. The two enum
        /// converters listed here handle every CardResponse field of those types.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                TypeEnumConverter.Singleton,
                CategoryConverter.Singleton,
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            }
        };
    }
}

namespace Data.JsonModels
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json;

    public enum TypeEnum { Character, Clothing, Skin };

    public enum Category { Accessories, Jacket, Pants, Panty, Shirt, Shoes, Skirt, Stockings, Swimsuit };

    /// <summary>
    /// Maps TypeEnum to and from the exact lowercase strings "character", "clothing" and "skin".
    /// </summary>
    internal class TypeEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(TypeEnum) || t == typeof(TypeEnum?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            // A JSON null is returned as null, which only a nullable target can hold.
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            // Matching is case-sensitive: "Character" or "CHARACTER" falls through to the
            // exception below.
            switch (value)
            {
                case "character":
                    return TypeEnum.Character;
                case "clothing":
                    return TypeEnum.Clothing;
                case "skin":
                    return TypeEnum.Skin;
            }

            throw new Exception("Cannot unmarshal type TypeEnum");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            // A null value is written as JSON null, the inverse of the null check in ReadJson.
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }

            var value = (TypeEnum)untypedValue;
            switch (value)
            {
                case TypeEnum.Character:
                    serializer.Serialize(writer, "character");
                    return;
                case TypeEnum.Clothing:
                    serializer.Serialize(writer, "clothing");
                    return;
                case TypeEnum.Skin:
                    serializer.Serialize(writer, "skin");
                    return;
            }

            // Reached only for a TypeEnum value outside the three named members, such as a cast
            // integer.
            throw new Exception("Cannot marshal type TypeEnum");
        }

        /// <summary>
        /// One shared instance is enough because the converter keeps no state.
        /// </summary>
        public static readonly TypeEnumConverter Singleton = new TypeEnumConverter();
    }

    /// <summary>
    /// Uses the same scheme as TypeEnumConverter for the nine Category values. Category? is
    /// included in CanConvert because CardResponse.Category is nullable.
    /// </summary>
    internal class CategoryConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(Category) || t == typeof(Category?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            // This is a case-sensitive match on the lowercase names. Any other string, including a
            // plural or capitalised variant like "Shirts", throws below.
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

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }

            // Each member is written back as the same string ReadJson accepts, so a value written
            // and read again keeps its member.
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

        /// <summary>
        /// The converter is stateless, so the one instance in Converter.Settings serves every call.
        /// </summary>
        public static readonly CategoryConverter Singleton = new CategoryConverter();
    }
}
