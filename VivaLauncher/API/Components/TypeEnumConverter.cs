/*
 * A Newtonsoft.Json converter that reads and writes TypeEnum, nullable or not, as the lowercase
 * strings character, clothing and skin. It throws on any other text or value.
 */
namespace VivaLauncher.API.Components
{
    using System;
    using Newtonsoft.Json;

    internal class TypeEnumConverter : JsonConverter
    {
        /// <summary>
        /// Shared instance; the converter keeps no state.
        /// </summary>
        public static readonly TypeEnumConverter Singleton = new TypeEnumConverter();

        public override bool CanConvert(Type t)
        {
            return t == typeof(TypeEnum) || t == typeof(TypeEnum?);
        }

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads back as null, for the nullable TypeEnum case.
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            // Matching is exact, so "Character" or " skin" reach the unmarshal exception below.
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
            // A null value is written as JSON null rather than a string.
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
            throw new Exception("Cannot marshal type TypeEnum");
        }
    }
}
