/*
 * Holds a character card copied from a ClothingCardModel, plus the ID of its paired skin card, and
 * derives local file names from its download address.
 */
using System;
using System.Runtime.Serialization;
using Data.JsonModels;

namespace Data.DbModels
{
    public class CharacterCardModel
    {
        public string FullName { get; set; }

        public long DownloadCount { get; set; }

        public long ID { get; set; }

        public long AssociatedSkinCardID { get; set; }

        public string Author { get; set; }

        public Uri DirectDownloadUri { get; set; }

        public Uri Thumbnail { get; set; }

        public long Version { get; set; }

        public CharacterCardModel()
        {

        }

        /// <summary>
        /// Copies every field from card and only Id from associatedSkinCard. Spaces are
        /// percent-encoded first, so an address ending "/My Card.png" yields names containing
        /// "My%20Card". A null argument or address throws, and new Uri rejects a string that is not
        /// absolute.
        /// </summary>
        public CharacterCardModel(ClothingCardModel card, ClothingCardModel associatedSkinCard)
        {
            DirectDownloadUri = new Uri(card.DirectDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(card.Thumbnail.OriginalString.Replace(" ", "%20"));
            Author = card.Author;
            Version = card.Version;
            AssociatedSkinCardID = associatedSkinCard.Id;
            FullName = card.FullName;
            DownloadCount = card.DownloadCount;
            ID = card.Id;
        }

        public string GetCardName()
        {
            return FullName;
        }

        /// <summary>
        /// Unlike GetCardFileNameWithExtension, this keeps invalid file-name characters and drops
        /// the extension: an address ending "/a.b.png" gives "a.b".
        /// </summary>
        public string GetCardFileName()
        {
            return System.IO.Path.GetFileNameWithoutExtension(DirectDownloadUri.OriginalString);
        }

        public string GetCardFileNameWithExtension()
        {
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
