/*
 * Holds a skin card copied from a ClothingCardModel together with the ID of its paired character
 * card. It mirrors CharacterCardModel with the link reversed, and derives a local file name from
 * the download address.
 */
using System;
using System.Runtime.Serialization;
using Data.JsonModels;

namespace Data.DbModels
{
    [Serializable]
    public class CharacterSkinCardModel: ISerializable 
    {
        public string FullName { get; set; }

        public long DownloadCount { get; set; }

        public long ID { get; set; }

        public long AssociatedCharacterCardID { get; set; }
 
        public string Author { get; set; }

        public Uri DirectDownloadUri { get; set; }

        public Uri Thumbnail { get; set; }

        public long Version { get; set; }

        public CharacterSkinCardModel()
        {

        }

        /// <summary>
        /// Copies all fields from skinCard and only Id from associatedCharCard, percent-encoding
        /// spaces first. A null argument or address throws, as does new Uri when the string is not
        /// absolute.
        /// </summary>
        public CharacterSkinCardModel(ClothingCardModel skinCard, ClothingCardModel associatedCharCard)
        {
            DirectDownloadUri = new Uri(skinCard.DirectDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(skinCard.Thumbnail.OriginalString.Replace(" ", "%20"));
            Author = skinCard.Author;
            Version = skinCard.Version;
            AssociatedCharacterCardID = associatedCharCard.Id;
            FullName = skinCard.FullName;
            DownloadCount = skinCard.DownloadCount;
            ID = skinCard.Id;
        }

        public string GetCardName()
        {
            return FullName;
        }

        public string GetCardFileNameWithExtension()
        {
            // Takes the text after the last '/', or the whole string if there is none. An address
            // ending in '/' gives an empty name.
            var cardFileName = DirectDownloadUri.OriginalString.Split('/')[DirectDownloadUri.OriginalString.Split('/').Length - 1];
            return ReplaceInvalidChars(cardFileName);
        }

        private string ReplaceInvalidChars(string filename)
        {
            return string.Join("_", filename.Split(System.IO.Path.GetInvalidFileNameChars()));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
