/*
 * A list row that shows one character or clothing card and lets the user install or delete it.
 * SetCard fills the labels, stores the model, asks the local database whether the card is
 * installed and sets the action button to Install or Delete. A click downloads the card files into
 * subfolders of CardDLDir, with paths built by GetCardFilePath, and adds the models to the
 * database; or it deletes the files and removes the models. After each action the button mode is
 * reset from a fresh database query, so ButtonMode and CheckCardIsInstalled together decide what
 * the next click does.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Data.DbModels;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VivaLauncher.API.CardManager.Controls
{
    /// <summary>
    ///     Interaction logic for CardListItem.xaml
    /// </summary>
    public partial class CardListItem : UserControl
    {
        /// <summary>
        /// Derives the download folder from the version name, e.g. versionName "v1" gives
        /// "&lt;ExecutablesDir&gt;\v1\Cards".
        /// </summary>
        public CardListItem(string versionName)
        {
            CardDLDir = DirInfo.ExecutablesDir.Value + "\\" + versionName + "\\Cards";
            InitializeComponent();
        }

        /// <summary>
        /// Leaves CardDLDir null; SetDLDir or the property setter must assign it before install or
        /// delete build file paths.
        /// </summary>
        public CardListItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copy of the clothing card's nullable category; stays null for character cards and for
        /// clothing cards whose category is missing.
        /// </summary>
        public ClothingCardModel.CardCategoryEnum? ClothingCardType { get; private set; }

        /// <summary>
        /// Selects which stored model the install, delete and installed-check code uses:
        /// CharacterCard with AssociatedSkinCard, or ClothingCard.
        /// </summary>
        public CardTypeEnum CardType { get; private set; }

        /// <summary>
        /// Snapshot taken in SetCard; the button handler updates ButtonMode but never writes this
        /// property.
        /// </summary>
        public bool IsInstalled { get; private set; }
        private CharacterCardModel CharacterCard { get; set; }
        private CharacterSkinCardModel AssociatedSkinCard { get; set; }
        public string CardDLDir { get; set; }
        private ClothingCardModel ClothingCard { get; set; }


        /// <summary>
        /// What the next click of ActionButton does; kept in step with the button's text.
        /// </summary>
        private ActionButtonModeEnum ButtonMode { get; set; }

        public void SetCard(ClothingCardModel card)
        {
            // Only the name lookup is guarded: a NullReferenceException there, such as a null name
            // reaching CapitalizeFirstLetter, leaves CardNameLabel with its previous content.
            try
            {
                CardNameLabel.Content = CapitalizeFirstLetter(card.GetCardName());
            }
            catch (NullReferenceException)
            {
            }

            // Unlike the name, a null Author throws out of SetCard here, before any model state
            // below is stored.
            AuthorLabel.Content = "By: " + CapitalizeFirstLetter(card.Author);
            if (!card.CardCategory.HasValue)
                CardTypeLabel.Content = "Card Type: Clothing Card (API returned NULL!)";
            else
                CardTypeLabel.Content = $"Card Type: Clothing Card ({card.CardCategory})";

            DownloadCountLabel.Content = "Downloads: 0";
            APIVersionLabel.Content = "Api version: 0";

            CardThumbImage.Source = new BitmapImage(card.Thumbnail);

            // The model and type must be stored before CheckCardIsInstalled, which reads CardType
            // and ClothingCard.
            ClothingCardType = card.CardCategory;
            CardType = CardTypeEnum.Clothing;
            ClothingCard = card;
            IsInstalled = CheckCardIsInstalled();

            if (IsInstalled)
            {
                ActionButton.Content = "Delete";
                ButtonMode = ActionButtonModeEnum.Delete;
            }
            else
            {
                ActionButton.Content = "Install";
                ButtonMode = ActionButtonModeEnum.Install;
            }
        }

        /// <summary>
        /// Shows a character card together with its skin; the skin is only stored here and is
        /// installed and removed alongside the character.
        /// </summary>
        public void SetCard(CharacterCardModel card, CharacterSkinCardModel skin)
        {
            AssociatedSkinCard = skin;

            CardNameLabel.Content = CapitalizeFirstLetter(card.GetCardName());
            AuthorLabel.Content = "By: " + CapitalizeFirstLetter(card.Author);
            CardTypeLabel.Content = "Card Type: Character Card";
            DownloadCountLabel.Content = "Downloads: 0";
            APIVersionLabel.Content = "Api version: 0";
            CardThumbImage.Source = new BitmapImage(card.Thumbnail);

            CardType = CardTypeEnum.Character;
            CharacterCard = card;
            IsInstalled = CheckCardIsInstalled();

            if (IsInstalled)
            {
                ActionButton.Content = "Delete";
                ButtonMode = ActionButtonModeEnum.Delete;
            }
            else
            {
                ActionButton.Content = "Install";
                ButtonMode = ActionButtonModeEnum.Install;
            }
        }

        public void SetDLDir(string path)
        {
            CardDLDir = path;
        }

        public void SetSize(Size size)
        {
            ControlCanvas.Width = size.Width;
        }

        /// <summary>
        /// Builds "&lt;CardDLDir&gt;\&lt;subFolder&gt;\&lt;fileName&gt;", e.g.
        /// "...\Cards\Clothing\a.card", and throws InvalidOperationException when the full path
        /// resolves outside the subfolder, as for a file name "..\a.card". The trailing separator
        /// on folder keeps a sibling such as "Clothing2" from passing the prefix test. Callers
        /// build paths inside their try blocks, so this exception reaches the error window.
        /// </summary>
        private string GetCardFilePath(string subFolder, string fileName)
        {
            var folder = CardDLDir + "\\" + subFolder + "\\";
            var file = folder + fileName;
            if (!Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Card file name must stay inside the card folder: " + fileName);
            return file;
        }

        /// <summary>
        /// Upper-cases only the first character, e.g. "bob smith" becomes "Bob smith"; a null input
        /// throws NullReferenceException at the Length check.
        /// </summary>
        private string CapitalizeFirstLetter(string input)
        {
            if (input.Length == 0)
                return string.Empty;
            if (input.Length == 1)
                return input.ToUpper();
            var sb = new StringBuilder();
            sb.Append(char.ToUpper(input[0]));
            sb.Append(input.Substring(1));
            return sb.ToString();
        }

        #region Button Switching DB Modification

        /// <summary>
        /// Opens its own short-lived context and checks for a row with the stored model's ID, so
        /// the answer reflects what was last saved. Any card type other than Character is looked up
        /// in the clothing table.
        /// </summary>
        private bool CheckCardIsInstalled()
        {
            using (var context = new VivaDbContext())
            {
                if (CardType == CardTypeEnum.Character)
                    return context.InstalledCharacterCards.Any(x => x.ID == CharacterCard.ID);
                return context.InstalledClothingCards.Any(x => x.Id == ClothingCard.Id);
            }
        }

        #endregion

        #region Image Binding

        // ReSharper disable once UnusedMember.Local
        private async void LoadOrDownLoadThumbnail(Uri thumbnail)
        {
            // Caches by the URI's last path segment, e.g. a URI ending in "/thumbs/abc.png" maps
            // to "<AppdataDir>\CardThumbnails\abc.png"; two URIs with the same file name share one
            // cached file, and an existing file is not downloaded again.
            var file = DirInfo.AppdataDir.Value + "\\CardThumbnails\\" + Path.GetFileName(thumbnail.OriginalString);

            // The folder must exist before DownloadFileTaskAsync writes into it.
            if (!Directory.Exists(DirInfo.AppdataDir.Value + "\\CardThumbnails"))
                Directory.CreateDirectory(DirInfo.AppdataDir.Value + "\\CardThumbnails");

            if (!File.Exists(file))
            {
                using var client = new WebClient();
                await client.DownloadFileTaskAsync(thumbnail, file);
            }

            // A file BitmapImage cannot decode raises NotSupportedException and leaves the current
            // thumbnail in place; other failures open an error window.
            try
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.UriSource = new Uri(file);
                source.EndInit();

                CardThumbImage.Source = source;
            }
            catch (NotSupportedException)
            {
            }
            catch (Exception ex)
            {
                var window = new ErrorWindow(ex);
                window.Show();
            }
        }

        #endregion


        /// <summary>
        /// Runs the action chosen by ButtonMode with one context for the whole click. Install
        /// downloads first and writes to the database only after every file has arrived; delete
        /// removes the files first, then the rows. Each successful branch ends by querying the
        /// database again to set the button.
        /// </summary>
        private async void ActionButton_OnClicked(object sender, RoutedEventArgs e)
        {
            using (var context = new VivaDbContext())
            {
                switch (ButtonMode)
                {
                    case ActionButtonModeEnum.Install:
                        if (CardType == CardTypeEnum.Character)
                        {
                            // The client drives the progress bar and disables the button during
                            // each download.
                            using var client = new CardItemWebClientExtended(DownloadProgressBar, ActionButton);
                            // Paths start null so the catch can tell which files were created;
                            // File.Exists returns false for null.
                            string characterFile = null;
                            string skinFile = null;
                            try
                            {
                                characterFile = GetCardFilePath("Characters", CharacterCard.GetCardFileNameWithExtension());
                                skinFile = GetCardFilePath("Skins", AssociatedSkinCard.GetCardFileNameWithExtension());
                                // Character and skin download in sequence on one client; a failure
                                // in either skips the database writes.
                                await client.DownloadAsync(CharacterCard.DirectDownloadUri, characterFile);
                                await client.DownloadAsync(AssociatedSkinCard.DirectDownloadUri, skinFile);

                                // AddAsync marks both models as Added; nothing reaches the
                                // database until SaveChangesAsync.
                                await context.InstalledCharacterCards.AddAsync(CharacterCard);
                                await context.InstalledCharacterSkinCards.AddAsync(AssociatedSkinCard);

                                await context.SaveChangesAsync();

                                if (CheckCardIsInstalled())
                                {
                                    ActionButton.Content = "Delete";
                                    ButtonMode = ActionButtonModeEnum.Delete;
                                }
                                else
                                {
                                    ActionButton.Content = "Install";
                                    ButtonMode = ActionButtonModeEnum.Install;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Removes whatever was downloaded, so no file stays without a
                                // database row, and resets the button and bar that the download
                                // left; the dialog is modal, so the handler waits until it closes.
                                if (File.Exists(characterFile))
                                    File.Delete(characterFile);
                                if (File.Exists(skinFile))
                                    File.Delete(skinFile);
                                ActionButton.IsEnabled = true;
                                ActionButton.Content = "Install";
                                DownloadProgressBar.Visibility = Visibility.Hidden;
                                var errorWindow = new ErrorWindow(ex);
                                errorWindow.ShowDialog();
                            }
                        }
                        else
                        {
                            using var client = new CardItemWebClientExtended(DownloadProgressBar, ActionButton);
                            string clothingFile = null;
                            try
                            {
                                clothingFile = GetCardFilePath("Clothing", ClothingCard.GetCardFileNameWithExtension());
                                await client.DownloadAsync(ClothingCard.DirectDownloadUri, clothingFile);
                                await context.InstalledClothingCards.AddAsync(ClothingCard);
                                await context.SaveChangesAsync();

                                if (CheckCardIsInstalled())
                                {
                                    ActionButton.Content = "Delete";
                                    ButtonMode = ActionButtonModeEnum.Delete;
                                }
                                else
                                {
                                    ActionButton.Content = "Install";
                                    ButtonMode = ActionButtonModeEnum.Install;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (File.Exists(clothingFile))
                                    File.Delete(clothingFile);
                                // The download's own re-enable step may have been skipped by the
                                // exception, so the button is enabled here; the mode is then read
                                // from the database after the dialog closes.
                                ActionButton.IsEnabled = true;
                                var errorWindow = new ErrorWindow(ex);
                                errorWindow.ShowDialog();
                                if (CheckCardIsInstalled())
                                {
                                    ActionButton.Content = "Delete";
                                    ButtonMode = ActionButtonModeEnum.Delete;
                                    DownloadProgressBar.Visibility = Visibility.Hidden;
                                }
                                else
                                {
                                    ActionButton.Content = "Install";
                                    ButtonMode = ActionButtonModeEnum.Install;
                                    DownloadProgressBar.Visibility = Visibility.Hidden;
                                }
                            }
                        }

                        break;
                    case ActionButtonModeEnum.Delete:
                        if (CardType == CardTypeEnum.Character)
                            try
                            {
                                // Delete reports no byte progress, so the bar runs indeterminate
                                // until the rows are removed.
                                DownloadProgressBar.Visibility = Visibility.Visible;
                                DownloadProgressBar.IsIndeterminate = true;
                                var characterFile = GetCardFilePath("Characters",
                                    CharacterCard.GetCardFileNameWithExtension());
                                var skinFile = GetCardFilePath("Skins", AssociatedSkinCard.GetCardFileNameWithExtension());
                                // File.Delete does not throw when the file is absent but its
                                // folder exists, so a file removed outside the launcher still lets
                                // the rows be deleted.
                                File.Delete(characterFile);
                                File.Delete(skinFile);
                                ActionButton.Content = "Install";

                                // Remove attaches the stored models to this context and marks them
                                // Deleted; SaveChangesAsync then deletes the rows by key.
                                context.InstalledCharacterCards.Remove(CharacterCard);
                                context.InstalledCharacterSkinCards.Remove(AssociatedSkinCard);
                                await context.SaveChangesAsync();
                                if (CheckCardIsInstalled())
                                {
                                    ActionButton.Content = "Delete";
                                    ButtonMode = ActionButtonModeEnum.Delete;
                                }
                                else
                                {
                                    ActionButton.Content = "Install";
                                    ButtonMode = ActionButtonModeEnum.Install;
                                }

                                DownloadProgressBar.Visibility = Visibility.Hidden;
                                DownloadProgressBar.IsIndeterminate = false;
                            }
                            catch (Exception ex)
                            {
                                // This error window is shown non-modally, unlike the install
                                // failures, and the bar is left as it was; the button keeps the
                                // Delete mode, so it reads Delete again.
                                ActionButton.Content = "Delete";
                                var window = new ErrorWindow(ex);
                                window.Show();
                            }
                        else
                            try
                            {
                                DownloadProgressBar.Visibility = Visibility.Visible;
                                DownloadProgressBar.IsIndeterminate = true;
                                File.Delete(GetCardFilePath("Clothing", ClothingCard.GetCardFileNameWithExtension()));

                                ActionButton.Content = "Install";

                                context.InstalledClothingCards.Remove(ClothingCard);
                                await context.SaveChangesAsync();
                                if (CheckCardIsInstalled())
                                {
                                    ActionButton.Content = "Delete";
                                    ButtonMode = ActionButtonModeEnum.Delete;
                                }
                                else
                                {
                                    ActionButton.Content = "Install";
                                    ButtonMode = ActionButtonModeEnum.Install;
                                }

                                DownloadProgressBar.Visibility = Visibility.Hidden;
                                DownloadProgressBar.IsIndeterminate = false;
                            }
                            catch (Exception ex)
                            {
                                ActionButton.Content = "Delete";
                                var window = new ErrorWindow(ex);
                                window.Show();
                            }

                        break;
                }
            }
        }

        #region Custom Webclients

        /// <summary>
        /// WebClient that mirrors download progress onto the row's bar and button; it sets WPF
        /// controls directly, so DownloadAsync must start on the UI thread.
        /// </summary>
        private class CardItemWebClientExtended : WebClient
        {
            public CardItemWebClientExtended(ProgressBar bar, Button actionButton)
            {
                Bar = bar;
                ActionButton = actionButton;
            }

            private ProgressBar Bar { get; }
            private Button ActionButton { get; }

            /// <summary>
            /// Shows the bar and disables the button before downloading, and restores them only
            /// when the download completes; on an exception the caller's catch must reset them.
            /// </summary>
            public async Task DownloadAsync(Uri address, string fileName)
            {
                Bar.Visibility = Visibility.Visible;
                Bar.IsIndeterminate = false;
                ActionButton.Content = "Installing";
                ActionButton.IsEnabled = false;

                // Each call subscribes UpdateBar again, so after two downloads on one client the
                // handler runs twice per event, writing the same values.
                DownloadProgressChanged += UpdateBar;
                await DownloadFileTaskAsync(address, fileName);

                Bar.Visibility = Visibility.Hidden;
                ActionButton.IsEnabled = true;
            }

            /// <summary>
            /// Scales the bar to bytes, e.g. 512000 of 1024000 received sets Maximum 1024000 and
            /// Value 512000, a half-full bar.
            /// </summary>
            private void UpdateBar(object sender, DownloadProgressChangedEventArgs e)
            {
                Bar.Maximum = e.TotalBytesToReceive;
                Bar.Value = e.BytesReceived;
            }
        }

        #endregion

        #region Card type classification

        /// <summary>
        /// Tells which stored model SetCard filled; public so callers can read CardType.
        /// </summary>
        public enum CardTypeEnum
        {
            Clothing,
            Character
        }

        #endregion

        #region Button state classification

        /// <summary>
        /// Install and Delete match the two texts ActionButton shows between actions.
        /// </summary>
        private enum ActionButtonModeEnum
        {
            Install,
            Delete
        }

        #endregion
    }
}
