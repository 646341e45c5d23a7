/*
 * Walks the installed character, skin and clothing cards recorded in the database and downloads
 * every card whose file is missing into the given version's Cards folders. Downloads run one at a
 * time through a single WebClient. SyncCards drives the overall bar and label card by card, while
 * the client's progress event drives the per-file bar. A card whose file already exists is only
 * counted and is not downloaded again.
 */
using Data.DbModels;
using Data.JsonModels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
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
        /// Set by SyncCards and read by GetCardInstallFullLocation, so target paths follow the
        /// version passed to the latest sync.
        /// </summary>
        private string versionName;
        /// <summary>
        /// One client serves every download, and its progress event feeds the per-file bar.
        /// </summary>
        WebClient client;
        public CardSyncWindow()
        {
            client = new WebClient();
            this.Loaded += CardSyncWindow_Loaded;
            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            InitializeComponent();
        }
        private async void CardSyncWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
        public async Task SyncCards(string versionName)
        {
            this.versionName = versionName;
            // The bar starts at 1 so that the label shows the current card's position. With 2
            // characters, 1 skin and 3 clothing cards the maximum is 6, and the labels read 1/6
            // through 6/6.
            this.OverallProgresbar.Value = 1;
            using (VivaDbContext context = new VivaDbContext())
            {
                // The maximum is the sum of the three table counts, queried before any loop runs.
                OverallProgresbar.Maximum = context.InstalledCharacterCards.Count() + context.InstalledCharacterSkinCards.Count() + context.InstalledClothingCards.Count();

                foreach (var loaded_character in context.InstalledCharacterCards)
                {
                    AdjustOverallProgressBarLabel(loaded_character.FullName, (int)OverallProgresbar.Value, (int)OverallProgresbar.Maximum, CardType.Character);
                    // Only the file's existence is checked; an existing file is left as it is.
                    if (!System.IO.File.Exists(GetCardInstallFullLocation(loaded_character.GetCardFileNameWithExtension(), CardType.Character)))
                    {
                        // Waits in one-second steps while the client reports busy; each download
                        // is also awaited, so cards are fetched one after another.
                        while (client.IsBusy)
                        {
                            await Task.Delay(1000);
                        }
                        await client.DownloadFileTaskAsync(loaded_character.DirectDownloadUri, GetCardInstallFullLocation(loaded_character.GetCardFileNameWithExtension(), CardType.Character));
                    }
                    OverallProgresbar.Value += 1;
                }

                foreach (var loaded_skin in context.InstalledCharacterSkinCards)
                {
                    AdjustOverallProgressBarLabel(loaded_skin.FullName, (int)OverallProgresbar.Value, (int)OverallProgresbar.Maximum, CardType.CharacterSkin);

                    if (!System.IO.File.Exists(GetCardInstallFullLocation(loaded_skin.GetCardFileNameWithExtension(), CardType.CharacterSkin)))
                    {
                        while (client.IsBusy)
                        {
                            await Task.Delay(1000);
                        }
                        await client.DownloadFileTaskAsync(loaded_skin.DirectDownloadUri, GetCardInstallFullLocation(loaded_skin.GetCardFileNameWithExtension(), CardType.CharacterSkin));
                    }
                    OverallProgresbar.Value += 1;
                }

                foreach (var loaded_clothing in context.InstalledClothingCards)
                {
                    AdjustOverallProgressBarLabel(loaded_clothing.FullName, (int)OverallProgresbar.Value, (int)OverallProgresbar.Maximum, CardType.Clothing);

                    if (!System.IO.File.Exists(GetCardInstallFullLocation(loaded_clothing.GetCardFileNameWithExtension(), CardType.Clothing)))
                    {
                        while (client.IsBusy)
                        {
                            await Task.Delay(1000);
                        }
                        await client.DownloadFileTaskAsync(loaded_clothing.DirectDownloadUri, GetCardInstallFullLocation(loaded_clothing.GetCardFileNameWithExtension(), CardType.Clothing));
                    }
                    OverallProgresbar.Value += 1;
                }
            }
            await Task.Delay(1000);
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The per-file bar runs from 0 to the byte total for the current download, and the
            // label shows both byte counts with the percentage.
            IndividualProgressBar.Maximum = e.TotalBytesToReceive;
            IndividualProgressBar.Value = e.BytesReceived;
            IndividualProgressLabel.Content = $"Download progress {e.BytesReceived}/{e.TotalBytesToReceive} bytes ({e.ProgressPercentage}%)";
        }

        private enum CardType
        {
            Character,
            CharacterSkin,
            Clothing
        }

        /// <summary>
        /// For a skin and a version named Alpha this gives the executables folder, then
        /// \Alpha\Cards\Skins\, then the file name. An undefined CardType value throws
        /// ArgumentException.
        /// </summary>
        private string GetCardInstallFullLocation(string filename, CardType cardType)
        {
            switch (cardType)
            {
                case CardType.Character:
                    return $"{DirInfo.ExecutablesDir.Value}\\{versionName}\\Cards\\Characters\\{filename}";

                case CardType.CharacterSkin:
                    return $"{DirInfo.ExecutablesDir.Value}\\{versionName}\\Cards\\Skins\\{filename}";

                case CardType.Clothing:
                    return $"{DirInfo.ExecutablesDir.Value}\\{versionName}\\Cards\\Clothing\\{filename}";

                default:
                    throw new ArgumentException("CardType was invalid");
            }
        }
        private void AdjustOverallProgressBarLabel(string fullname, int progress, int max, CardType type)
        {
            // Shows the card's kind, name and position out of the total; a type outside the three
            // cases leaves the label unchanged.
            switch (type)
            {
                case CardType.Character:
                    OverallProgressLabel.Content = $"Syncing Character Card \"{fullname}: ({progress}/{max})";
                    break;

                case CardType.CharacterSkin:
                    OverallProgressLabel.Content = $"Syncing Character Skin Card \"{fullname}: ({progress}/{max})";
                    break;

                case CardType.Clothing:
                    OverallProgressLabel.Content = $"Syncing Clothing Card \"{fullname}: ({progress}/{max})";
                    break;
            }
        }
    }
}
