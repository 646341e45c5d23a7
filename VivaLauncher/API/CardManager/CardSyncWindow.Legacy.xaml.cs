/*
 * Syncs card image files into a game version's folder from a remote catalogue, showing progress in
 * the window. SyncCards reads the recorded clothing and character hash lists from the app data
 * folder, fetches the catalogue, builds clothing cards and character-skin pairs, then downloads
 * each recorded card whose PNG is not yet on disk. The DownloadCard overloads write the files
 * using the versionName field that SyncCards sets, so SyncCards must run before them. Both
 * overloads hook the same progress handler, which drives the per-file bar while SyncCards drives
 * the overall one.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace VivaLauncher.API.CardManager
{
    /// <summary>
    /// Interaction logic for CardSyncWindow.xaml
    /// </summary>
    public partial class CardSyncWindow : Window
    {
        /// <summary>
        /// Here Clothing is 0, but in TypeEnum Character is 0, so a cast between the two enums does
        /// not keep the meaning.
        /// </summary>
        private enum CardType
        {
            Clothing = 0,
            Character = 1
        }

        /// <summary>
        /// Set by SyncCards and read by both DownloadCard overloads to build the target folder
        /// under the executables directory.
        /// </summary>
        private string versionName;
        public CardSyncWindow()
        {
            Loaded += CardSyncWindow_Loaded;
            InitializeComponent();
        }

        private void CardSyncWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Cards are handled one at a time, each download awaited before the next card, and nothing
        /// here catches a failed request or download, so the exception leaves this method.
        /// </summary>
        public async Task SyncCards(string versionName)
        {
            this.versionName = versionName;

            OverallProgresbar.Value = 0;

            string[] clothingCardsToSync;
            string[] characterCardsToSync;

            // A missing hash list is treated as empty, so no cards of that kind are synced.
            if (File.Exists(DirInfo.AppdataDir.Value + "\\Resources\\InstalledClothingCardsHashes.json"))
            {
                clothingCardsToSync = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(DirInfo.AppdataDir.Value + "\\Resources\\InstalledClothingCardsHashes.json"));
            }
            else
            {
                clothingCardsToSync = new string[0];
            }

            if(File.Exists(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCardsHashes.json"))
            {
                characterCardsToSync = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCardsHashes.json"));
            }
            else
            {
                characterCardsToSync = new string[0];
            }
            

            List<Card> ClothingCards = new List<Card>();
            List<CharacterCard> CharacterCards = new List<CharacterCard>();

            using var hp = new HttpClient();
            // The inner await sends the GET request and the outer one reads the body, which
            // CardResponseFromJson turns into two groups: index 0 is scanned for characters and
            // index 1 is taken as clothing.
            var cs = VivaLauncher.API.Components.CardResponse.CardResponseFromJson(await (await hp.GetAsync("https://cards.example/api/cards")).Content.ReadAsStringAsync());

            for (int i = 0; i < cs[0].Length; i++)
            {
                // Each Character entry is paired with the entry right after it, which becomes its
                // skin, so the catalogue must list a character's skin immediately after it; other
                // entries in this group are read only as partners.
                if (cs[0][i].Type == VivaLauncher.API.Components.TypeEnum.Character)
                {
                    var characterCard = new CharacterCard(new Card(cs[0][i]), new Card(cs[0][i + 1]));
                    CharacterCards.Add(characterCard);
                }
            }

            for (int i = 0; i < cs[1].Length; i++)
            {
                ClothingCards.Add(new Card(cs[1][i]));
            }

            
            // The overall bar counts files, not cards, since each character stands for a character
            // file and a skin file. With 3 clothing hashes and 2 character hashes, Maximum is 3 +
            // 2*2 = 7, and every branch below advances Value by its card's share, so a full run
            // ends at 7.
            OverallProgresbar.Maximum = (clothingCardsToSync.Length) + (characterCardsToSync.Length * 2);

            for (int i = 0; i < clothingCardsToSync.Length; i++)
            {
                // A recorded hash matches any catalogue card whose download URI contains it as a
                // substring; if several match, the first in catalogue order is used.
                var card = ClothingCards.Where(item => item.DirectDownloadUri.OriginalString.Contains(clothingCardsToSync[i]));
                // A recorded card that the catalogue no longer lists is skipped.
                if (!card.Any())
                {
                    OverallProgresbar.Value++;
                    continue;
                }

                OverallProgressLabel.Content = $"Syncing card {Path.GetFileNameWithoutExtension(card.First().DirectDownloadUri.OriginalString)} || {OverallProgresbar.Value}/{OverallProgresbar.Maximum}";

                // The local name is the URI's file name with its extension replaced by .png, so a
                // URI ending in shirt01.card is checked as shirt01.png in the version's
                // Cards\Clothing folder.
                if (!File.Exists(DirInfo.ExecutablesDir.Value + $"\\{this.versionName}\\Cards\\Clothing\\" + Path.GetFileNameWithoutExtension(card.First().DirectDownloadUri.OriginalString) + ".png"))
                {
                    await DownloadCard(card.First());
                }

                OverallProgresbar.Value++;
            }

            for (int i = 0; i < characterCardsToSync.Length; i++)
            {
                var card = CharacterCards.Where(item => item.DirectDownloadUri.OriginalString.Contains(characterCardsToSync[i]));
                if (!card.Any())
                {
                    // A skipped character still counts for both of its files, so the bar stays in
                    // step with Maximum.
                    OverallProgresbar.Value += 2;
                    continue;
                }

                OverallProgressLabel.Content = $"Syncing card {Path.GetFileNameWithoutExtension(card.First().DirectDownloadUri.OriginalString)} || {OverallProgresbar.Value}/{OverallProgresbar.Maximum}";
                // If either the character file or its skin file is missing, both are downloaded
                // again; the CharacterCard overload then advances the bar by two itself, which is
                // why the else branch adds two only when nothing was downloaded.
                if(!File.Exists(DirInfo.ExecutablesDir.Value + $"\\{this.versionName}\\Cards\\Characters\\" + Path.GetFileNameWithoutExtension(card.First().DirectDownloadUri.OriginalString) + ".png") || !File.Exists(DirInfo.ExecutablesDir.Value + $"\\{this.versionName}\\Cards\\Skins\\" + Path.GetFileNameWithoutExtension(card.First().AssociatedSkinCard.DirectDownloadUri.OriginalString) + ".png"))
                {
                    await DownloadCard(card.First());
                }
                else
                {
                    OverallProgresbar.Value += 2;
                }
            }



        }

        /// <summary>
        /// Writes into the Clothing folder and leaves the overall bar to the caller.
        /// </summary>
        private async Task DownloadCard(Card card)
        {
            using WebClient client = new WebClient();
            client.DownloadProgressChanged += Client_DownloadProgressChanged;

            await client.DownloadFileTaskAsync(card.DirectDownloadUri, DirInfo.ExecutablesDir.Value + $"\\{this.versionName}\\Cards\\Clothing\\" + Path.GetFileNameWithoutExtension(card.DirectDownloadUri.OriginalString) + ".png");
        }

        /// <summary>
        /// Downloads the character file, then its skin, one after the other on the same client,
        /// advancing the overall bar once after each, so a pair adds two in total.
        /// </summary>
        private async Task DownloadCard(CharacterCard characterCard)
        {
            using WebClient client = new WebClient();
            client.DownloadProgressChanged += Client_DownloadProgressChanged;

            OverallProgressLabel.Content = $"Syncing card {Path.GetFileNameWithoutExtension(characterCard.DirectDownloadUri.OriginalString)} || {OverallProgresbar.Value}/{OverallProgresbar.Maximum}";

            await client.DownloadFileTaskAsync(characterCard.DirectDownloadUri, DirInfo.ExecutablesDir.Value + $"\\{versionName}\\Cards\\Characters\\" + Path.GetFileNameWithoutExtension(characterCard.DirectDownloadUri.OriginalString) + ".png");

            OverallProgresbar.Value++;
            OverallProgressLabel.Content = $"Syncing card {Path.GetFileNameWithoutExtension(characterCard.AssociatedSkinCard.DirectDownloadUri.OriginalString)} || {OverallProgresbar.Value}/{OverallProgresbar.Maximum}";

            await client.DownloadFileTaskAsync(characterCard.AssociatedSkinCard.DirectDownloadUri, DirInfo.ExecutablesDir.Value + $"\\{versionName}\\Cards\\Skins\\" + Path.GetFileNameWithoutExtension(characterCard.AssociatedSkinCard.DirectDownloadUri.OriginalString) + ".png");

            OverallProgresbar.Value++;
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Maximum is reset on each event, so the bar restarts for every file instead of
            // summing across downloads.
            IndividualProgressBar.Maximum = e.TotalBytesToReceive;
            IndividualProgressBar.Value = e.BytesReceived;

            IndividualProgressLabel.Content = $"Download progress {e.BytesReceived}/{e.TotalBytesToReceive} bytes ({e.ProgressPercentage})";   
        }
    }


    /// <summary>
    /// Copies the download URI, thumbnail, author and version from one Card and keeps the skin as a
    /// separate Card.
    /// </summary>
    [Serializable]
    public class CharacterCard : System.Runtime.Serialization.ISerializable
    {

        public Uri DirectDownloadUri { get; set; }
        public Uri Thumbnail { get; set; }
        public string Author { get; set; }
        public long Version { get; set; }

        public Card AssociatedSkinCard { get; set; }

        public CharacterCard(Card card, Card associatedSkinCard)
        {
            // Spaces become %20 before the Uri is built; the skin card is assigned as passed in,
            // without this step.
            DirectDownloadUri = new Uri(card.DirectDownloadUri.OriginalString.Replace(" ", "%20"));
            Thumbnail = new Uri(card.Thumbnail.OriginalString.Replace(" ", "%20"));
            Author = card.Author;
            Version = card.Version;

            AssociatedSkinCard = associatedSkinCard;

            
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {

        }
    }
}
