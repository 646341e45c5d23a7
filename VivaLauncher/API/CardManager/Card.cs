/*
 * Holds one downloadable card: its download and thumbnail addresses, its kind, author, version
 * number and optional clothing category. It is built either from explicit values or from a
 * CardResponse parsed from the server, whose type and category values are copied case by case onto
 * this class's own enums. Both constructors rebuild the two addresses from their original text
 * with each space replaced by %20.
 */
using System;
using System.Runtime.Serialization;
using VivaLauncher.API.Components;

namespace VivaLauncher.API.CardManager
{
    [Serializable]
    public class Card : ISerializable
    {
        #region Public Properties

        public Uri DirectDownloadUri { get; set; }
        public Uri Thumbnail { get; set; }
        public CardTypeEnum Type { get; set; }
        public string Author { get; set; }
        public long Version { get; set; }
        /// <summary>
        /// Null when no category was given, or when the response's category matches none of the
        /// mapped cases.
        /// </summary>
        public CardCategoryEnum? CardCategory { get; set; }

        public enum CardTypeEnum
        {
            Character,
            Clothing,
            Skin
        }
        public enum CardCategoryEnum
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
        #endregion

        #region Constructors

        /// <summary>
        /// The addresses are read through OriginalString before anything else, so a null address
        /// throws here.
        /// </summary>
        public Card(Uri directDownloadUri, Uri thumbnail, CardTypeEnum type, string authorName, long version, CardCategoryEnum? cardCategory)
        {
            DirectDownloadUri = new Uri(directDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(thumbnail.OriginalString.Replace(" ", "%20"));
            Type = type;
            Author = authorName;
            Version = version;
            CardCategory = cardCategory;
        }
        /// <summary>
        /// Author and version are copied directly, and the two enums are translated by matching
        /// names. A Type that matches no case leaves Type at its default, Character. A Category
        /// that matches no case leaves CardCategory null.
        /// </summary>
        public Card(CardResponse response)
        {
            DirectDownloadUri = new Uri(response.DirectDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(response.Thumbnail.OriginalString.Replace(" ", "%20"));
            Author = response.Author;
            Version = response.Version;
            switch (response.Type)
            {
                case TypeEnum.Character:
                    Type = CardTypeEnum.Character;
                    break;
                case TypeEnum.Clothing:
                    Type = CardTypeEnum.Clothing;
                    break;
                case TypeEnum.Skin:
                    Type = CardTypeEnum.Skin;
                    break;
            }
            switch (response.Category)
            {
                case Components.Category.Accessories:
                    CardCategory = CardCategoryEnum.Accessories;
                    break;
                case Components.Category.Jacket:
                    CardCategory = CardCategoryEnum.Jacket;
                    break;
                case Components.Category.Pants:
                    CardCategory = CardCategoryEnum.Pants;
                    break;
                case Components.Category.Panty:
                    CardCategory = CardCategoryEnum.Panty;
                    break;
                case Components.Category.Shirt:
                    CardCategory = CardCategoryEnum.Shirt;
                    break;
                case Components.Category.Shoes:
                    CardCategory = CardCategoryEnum.Shoes;
                    break;
                case Components.Category.Skirt:
                    CardCategory = CardCategoryEnum.Skirt;
                    break;
                case Components.Category.Stockings:
                    CardCategory = CardCategoryEnum.Stockings;
                    break;
                case Components.Category.Swimsuit:
                    CardCategory = CardCategoryEnum.Swimsuit;
                    break;
            }
        }

        #endregion

        #region Implemented Interfaces

        #region ISerializable

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        #endregion

        #endregion
    }
}
