/*
 * Stores a card of any type (character, clothing or skin) in the program's own model, built either
 * from a deserialized CardResponse or from explicit values. The CardResponse constructor copies
 * the scalar fields and translates the JSON-side TypeEnum and Category into the nested
 * CardTypeEnum and CardCategoryEnum. CharacterCardModel and CharacterSkinCardModel are then built
 * from pairs of these objects. File names are derived from the last segment of the download
 * address.
 */
using System;
using System.Runtime.Serialization;
using Data.JsonModels;

namespace Data.DbModels
{
    [Serializable]
    public class ClothingCardModel : ISerializable
    {
        public long Id { get; set; }

        public string FullName { get; set; }

        public long DownloadCount { get; set; }

        public string Author { get; set; }

        public CardCategoryEnum? CardCategory { get; set; }

        public Uri DirectDownloadUri { get; set; }

        public Uri Thumbnail { get; set; }

        public CardTypeEnum Type { get; set; }

        public long Version { get; set; }

        public ClothingCardModel()
        {
        }

        /// <summary>
        /// Spaces in both addresses are replaced by "%20" before new Uri, so OriginalString keeps
        /// the encoded form. A null response, address or thumbnail throws.
        /// </summary>
        public ClothingCardModel(CardResponse response)
        {
            DirectDownloadUri = new Uri(response.DirectDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(response.Thumbnail.OriginalString.Replace(" ", "%20"));
            Author = response.Author;
            Version = response.Version;
            FullName = response.FullName;
            DownloadCount = response.DownloadCount;
            Id = response.Id;

            // Enums are mapped case by case rather than cast, so the nested enums need not keep
            // the JSON enums' order. A value outside the three cases would leave Type at its
            // default, Character.
            switch (response.Type)
            {
                case TypeEnum.Character:
                    {
                        Type = CardTypeEnum.Character;
                        break;
                    }
                case TypeEnum.Clothing:
                    {
                        Type = CardTypeEnum.Clothing;
                        break;
                    }
                case TypeEnum.Skin:
                    {
                        Type = CardTypeEnum.Skin;
                        break;
                    }
            }

            // Category is nullable and there is no default branch, so a response without a
            // category keeps CardCategory null.
            switch (response.Category)
            {
                case Category.Accessories:
                    {
                        CardCategory = CardCategoryEnum.Accessories;
                        break;
                    }
                case Category.Jacket:
                    {
                        CardCategory = CardCategoryEnum.Jacket;
                        break;
                    }
                case Category.Pants:
                    {
                        CardCategory = CardCategoryEnum.Pants;
                        break;
                    }
                case Category.Panty:
                    {
                        CardCategory = CardCategoryEnum.Panty;
                        break;
                    }
                case Category.Shirt:
                    {
                        CardCategory = CardCategoryEnum.Shirt;
                        break;
                    }
                case Category.Shoes:
                    {
                        CardCategory = CardCategoryEnum.Shoes;
                        break;
                    }
                case Category.Skirt:
                    {
                        CardCategory = CardCategoryEnum.Skirt;
                        break;
                    }
                case Category.Stockings:
                    {
                        CardCategory = CardCategoryEnum.Stockings;
                        break;
                    }
                case Category.Swimsuit:
                    {
                        CardCategory = CardCategoryEnum.Swimsuit;
                        break;
                    }
            }
        }

        /// <summary>
        /// Leaves Id, FullName and DownloadCount at 0 or null, so GetCardName returns null for an
        /// instance built here unless FullName is set afterwards.
        /// </summary>
        public ClothingCardModel(Uri directDownloadUri, Uri thumbnail, CardTypeEnum type, string authorName, long version, CardCategoryEnum? cardCategory)
        {
            DirectDownloadUri = new Uri(directDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(thumbnail.OriginalString.Replace(" ", "%20"));
            Type = type;
            Author = authorName;
			Version = version;
            CardCategory = cardCategory;
        }

        public string GetCardName()
        {
            return FullName;
        }

        public string GetCardFileNameWithExtension()
        {
            // Keeps the segment after the last '/', then ReplaceInvalidChars turns each invalid
            // character into '_'. Where ':' is invalid, as on Windows, "a:b.png" becomes
            // "a_b.png".
            var cardFileName = DirectDownloadUri.OriginalString.Split('/')[DirectDownloadUri.OriginalString.Split('/').Length - 1];
            return ReplaceInvalidChars(cardFileName);
        }

        public enum CardTypeEnum { Character, Clothing, Skin};

        public enum CardCategoryEnum { Accessories, Jacket, Pants, Panty, Shirt, Shoes, Skirt, Stockings, Swimsuit }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        /// <summary>
        /// Splitting on every invalid character and joining with "_" replaces each one separately,
        /// so two in a row become "__".
        /// </summary>
        private string ReplaceInvalidChars(string filename)
        {
            return string.Join("_", filename.Split(System.IO.Path.GetInvalidFileNameChars()));
        }
    }
}
