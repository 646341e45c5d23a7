/*
 * Describes one catalogue entry as read from JSON with Newtonsoft.Json, along with the enums for
 * its type and clothing category. Every property is nullable and ignores JSON nulls, so a field
 * that is absent or null stays null and callers must check it before use. SyncCards compares Type
 * against TypeEnum.Character to find character cards and wraps entries in Card.
 */
namespace VivaLauncher.API.Components
{
    using System;


    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public partial class CardResponse
    {
        [JsonProperty("UniqueId", NullValueHandling = NullValueHandling.Ignore)]
        public long? UniqueId { get; set; }

        [JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("author", NullValueHandling = NullValueHandling.Ignore)]
        public string Author { get; set; }

        /// <summary>
        /// Newtonsoft reads an enum from either its integer value or its member name, so both 0 and
        /// "Character" give TypeEnum.Character.
        /// </summary>
        [JsonProperty("Type", NullValueHandling = NullValueHandling.Ignore)]
        public TypeEnum? Type { get; set; }

        [JsonProperty("Downloads", NullValueHandling = NullValueHandling.Ignore)]
        public long? Downloads { get; set; }

        [JsonProperty("VotesUp", NullValueHandling = NullValueHandling.Ignore)]
        public long? VotesUp { get; set; }

        [JsonProperty("VotesDown", NullValueHandling = NullValueHandling.Ignore)]
        public long? VotesDown { get; set; }

        [JsonProperty("VotesNone", NullValueHandling = NullValueHandling.Ignore)]
        public long? VotesNone { get; set; }

        [JsonProperty("ByteSize", NullValueHandling = NullValueHandling.Ignore)]
        public long? ByteSize { get; set; }

        /// <summary>
        /// Held as long, so any unsigned 32-bit checksum fits without overflow.
        /// </summary>
        [JsonProperty("Crc32", NullValueHandling = NullValueHandling.Ignore)]
        public long? Crc32 { get; set; }

        [JsonProperty("Tags", NullValueHandling = NullValueHandling.Ignore)]
        public object[] Tags { get; set; }

        [JsonProperty("PublishDate", NullValueHandling = NullValueHandling.Ignore)]
        public string PublishDate { get; set; }

        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public long? Version { get; set; }

        [JsonProperty("DirectDownloadUrl", NullValueHandling = NullValueHandling.Ignore)]
        public Uri DirectDownloadUrl { get; set; }

        [JsonProperty("ThumbnailUrl", NullValueHandling = NullValueHandling.Ignore)]
        public Uri ThumbnailUrl { get; set; }

        [JsonProperty("Character", NullValueHandling = NullValueHandling.Ignore)]
        public string Character { get; set; }

        [JsonProperty("Category", NullValueHandling = NullValueHandling.Ignore)]
        public Category? Category { get; set; }
    }

    /// <summary>
    /// Card type enum, value 0 => Character, value 1 => Clothing, value 2 => Skin
    /// </summary>
    public enum TypeEnum
    { 
        Character,
        Clothing,
        Skin
    }

    /// <summary>
    /// Members take the values 0 through 8 in declaration order, Accessories being 0 and Swimsuit
    /// 8; reordering them changes what numeric JSON values mean.
    /// </summary>
    public enum Category
    {
        Accessories,
        Jacket,
        Pants,
        Panty,
        Shirt,
        Shoes,
        Skirt,
        Stockings,
        Swimsuit,
    }
}
