/*
 * Shows one card in a grid slot and lets the user install or remove it for the selected game
 * version. A caller first passes the version through SetCurrentVersion, which fixes the Cards
 * folder, then hands over a character card or a clothing card through SetCard. Only the card from
 * the latest call is kept, and the button label shows whether that card is installed. Installed
 * state is kept in two JSON arrays of card names under the app data Resources folder, one for
 * character cards and one for clothing, and the check methods create each as an empty array when
 * it is missing. Clicking the button rechecks that list, then either downloads the card's image
 * files and adds the name, or deletes them and removes it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Windows;
using System.Windows.Input;
using VivaLauncher;

namespace VivaLauncher.API.CardManager
{
    using Newtonsoft.Json;
    using VivaLauncher;

    public partial class CardImageUC : UserControl
    {

        /// <summary>
        /// After a SetCard call, the field for the other card kind is null, and _CurrentCardType
        /// says which field the click handler uses.
        /// </summary>
        CharacterCard _CharacterCard;
        Card _Card;
        bool _CardIsInstalled;
        AvailableGameVersion _CurrentVersion;
        CardType _CurrentCardType;

        /// <summary>
        /// Set only by SetCurrentVersion; the click handler builds every image path from it.
        /// </summary>
        string CardDLDir;

        enum CardType
        {
            Clothing,
            Character
        }

        #region Public Functions

        public CardImageUC()
        {
            this.Loaded += CardImageUC_OnLoaded;
            InitializeComponent();
        }

        #endregion

        #region Private Functions

        private void CardImageUC_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The info overlay starts hidden and is shown only while the pointer is over the main
            // grid, through the mouse handlers below.
            CardInfoCanvas.Visibility = Visibility.Hidden;
        }

        #endregion
        #region Public Functions
        public void SetCurrentVersion(AvailableGameVersion version)
        {
            _CurrentVersion = version;
            // For example, an executables dir of C:\Games and a VersionName of A give
            // C:\Games\A\Cards. Images go in its Characters, Skins or Clothing subfolder.
            CardDLDir = $"{DirInfo.ExecutablesDir.Value}\\{version.VersionName}\\Cards";
        }
        public void SetCard(CharacterCard characterCard)
        {
            Visibility = Visibility.Visible;
            CardInfoCanvas_CardNameLabel.Content = Path.GetFileNameWithoutExtension(characterCard.DirectDownloadUri.OriginalString);
            CardInfoCanvas_CardAuthorLabel.Content = $"By: {characterCard.Author}";
            CardInfoCanvas_CardVersionLabel.Content = $"Card Version: {characterCard.Version}";

            CardImage.Source = new BitmapImage(characterCard.Thumbnail);
            // Assigned before the check because that overload reads the _CharacterCard field
            // rather than its argument.
            this._CharacterCard = characterCard;
            _CardIsInstalled = CheckCardIsInstalled(characterCard);

            if (_CardIsInstalled)
            {
                CardFunctionButton.Content = "Delete";
            }
            else
            {
                CardFunctionButton.Content = "Install";
            }

            _CurrentCardType = CardType.Character;
            // Clears the clothing card so the click handler cannot act on a card from an earlier
            // SetCard call.
            _Card = null;
        }
        public void SetCard(Card card)
        {
            Visibility = Visibility.Visible;
            CardInfoCanvas_CardNameLabel.Content = Path.GetFileNameWithoutExtension(card.DirectDownloadUri.OriginalString);
            CardInfoCanvas_CardAuthorLabel.Content = $"By: {card.Author}";
            CardInfoCanvas_CardVersionLabel.Content = $"Card Version: {card.Version}";

            CardImage.Source = new BitmapImage(card.Thumbnail);
            // As in the character overload, the field must be set before the check, which reads
            // _Card.
            this._Card = card;
            _CardIsInstalled = CheckCardIsInstalled(card);

            if (_CardIsInstalled)
            {
                CardFunctionButton.Content = "Delete";
            }
            else
            {
                CardFunctionButton.Content = "Install";
            }

            // Any Card given here is treated as clothing whatever its own Type, so it goes to the
            // Clothing folder and the clothing list.
            _CurrentCardType = CardType.Clothing;
            _CharacterCard = null;

        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Returns whether the character card's name is in the character installed list. When the
        /// list file is missing, it is written as an empty JSON array [] and false is returned, so
        /// later reads in the click handler find the file.
        /// </summary>
        private bool CheckCardIsInstalled(CharacterCard characterCard)
        {
            if (!File.Exists($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json"))
            {
                var initialgLoaderJson = new List<string>();

                File.WriteAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json",
                    JsonConvert.SerializeObject(initialgLoaderJson.ToArray()));
                return false;
            }

            var gLoaderJson = JsonConvert.DeserializeObject<string[]>(
                File.ReadAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json"));


            // Matching is exact and case-sensitive on the file name without extension, the same
            // key the install branch adds.
            if (gLoaderJson.Contains(Path.GetFileNameWithoutExtension(_CharacterCard.DirectDownloadUri.OriginalString)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same as the character check, but against the clothing list file and keyed by _Card's
        /// name.
        /// </summary>
        private bool CheckCardIsInstalled(Card characterCard)
        {
            if (!File.Exists($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json"))
            {
                var initialgLoaderJson = new List<string>();

                File.WriteAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json",
                    JsonConvert.SerializeObject(initialgLoaderJson.ToArray()));
                return false;
            }

            var gLoaderJson = JsonConvert.DeserializeObject<string[]>(
                File.ReadAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json"));


            if (gLoaderJson.Contains(Path.GetFileNameWithoutExtension(_Card.DirectDownloadUri.OriginalString)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void MainGrid_OnMouseEnter(object sender, MouseEventArgs e)
        {
            CardInfoCanvas.Visibility = Visibility.Visible;
        }

        private void MainGrid_OnMouseLeave(object sender, MouseEventArgs e)
        {
            CardInfoCanvas.Visibility = Visibility.Hidden;
        }

        private async void CardFunctionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing is downloaded or deleted unless the selected version is installed, so
            // _CurrentVersion must have been set through SetCurrentVersion before any click.
            if (!_CurrentVersion.IsInstalled)
            {
                MessageBox.Show("The selected version must be installed before using the card manager.",
                    "Card Manager Version Mismatch", MessageBoxButton.OK);
                return;
            }

            // State is read again from disk rather than taken from SetCard, since another slot or
            // an earlier click may have changed the list. This call also creates the list file if
            // it is missing, and the reads below rely on that.
            if (_CurrentCardType == CardType.Character)
            {
                _CardIsInstalled = CheckCardIsInstalled(_CharacterCard);
            }
            else
            {
                _CardIsInstalled = CheckCardIsInstalled(_Card);
            }

            if (_CardIsInstalled)
            {
                if (_CurrentCardType == CardType.Character)
                {
                    try
                    {
                        // Removes the character image and then its skin image. File.Delete does
                        // not throw for a missing file in an existing folder, so a partly removed
                        // card can still be deleted.
                        File.Delete(CardDLDir + "\\Characters\\" + Path.GetFileNameWithoutExtension(_CharacterCard.DirectDownloadUri.OriginalString) + ".png");
                        File.Delete(CardDLDir + "\\Skins\\" + Path.GetFileNameWithoutExtension(_CharacterCard.AssociatedSkinCard.DirectDownloadUri.OriginalString) + ".png");

                        CardFunctionButton.Content = "Install";
                        _CardIsInstalled = false;

                        var gLoaderJson = new List<string>(JsonConvert.DeserializeObject<string[]>(
                            File.ReadAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json")));

                        // List.Remove drops only the first matching name, so a name listed twice
                        // stays listed once.
                        gLoaderJson.Remove(Path.GetFileNameWithoutExtension(_CharacterCard.DirectDownloadUri.OriginalString));

                        File.WriteAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json",
                            JsonConvert.SerializeObject(gLoaderJson.ToArray(), Formatting.Indented));
                    }
                    catch (Exception error)
                    {
                        ErrorWindow errorWindow = new ErrorWindow(error);
                        errorWindow.Show();
                    }
                }
                else
                {
                    try
                    {
                        // Only the one clothing image is removed, and its name comes from _Card's
                        // download address, as in the check.
                        File.Delete(CardDLDir + "\\Clothing\\" + Path.GetFileNameWithoutExtension(_Card.DirectDownloadUri.OriginalString) + ".png");

                        CardFunctionButton.Content = "Install";
                        _CardIsInstalled = false;

                        var gLoaderJson = new List<string>(JsonConvert.DeserializeObject<string[]>(
                            File.ReadAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json")));

                        gLoaderJson.Remove(Path.GetFileNameWithoutExtension(_Card.DirectDownloadUri.OriginalString));

                        File.WriteAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json",
                            JsonConvert.SerializeObject(gLoaderJson.ToArray(), Formatting.Indented));
                    }
                    catch (Exception error)
                    {
                        ErrorWindow errorWindow = new ErrorWindow(error);
                        errorWindow.Show();
                    }
                }
            }
            else
            {
                if (_CurrentCardType == CardType.Character)
                {
                    using WebClient wc = new WebClient();

                    try
                    {
                        await wc.DownloadFileTaskAsync(this._CharacterCard.DirectDownloadUri,
                            CardDLDir + "\\Characters\\" + Path.GetFileNameWithoutExtension(_CharacterCard.DirectDownloadUri.OriginalString) + ".png");

                        await wc.DownloadFileTaskAsync(_CharacterCard.AssociatedSkinCard.DirectDownloadUri,
                            CardDLDir + "\\Skins\\" + Path.GetFileNameWithoutExtension(_CharacterCard.AssociatedSkinCard.DirectDownloadUri.OriginalString) + ".png");

                        // The name is added only after both downloads finish, so a failed download
                        // never reaches the list.
                        var gLoaderJson = new List<string>(JsonConvert.DeserializeObject<string[]>(
                            File.ReadAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json")));

                        gLoaderJson.Add(Path.GetFileNameWithoutExtension(_CharacterCard.DirectDownloadUri.OriginalString));

                        File.WriteAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledCharacterCardsHashes.json",
                            JsonConvert.SerializeObject(gLoaderJson.ToArray(), Formatting.Indented));

                        // The label and flag change last, once the files and the list are both
                        // written.
                        CardFunctionButton.Content = "Delete";
                        _CardIsInstalled = true;
                    }
                    catch (Exception error)
                    {
                        // Deletes both target files after a failure, so an image downloaded before
                        // the error, or a partial file, is not left behind for a card that was
                        // never added to the list.
                        File.Delete(CardDLDir + "\\Characters\\" + Path.GetFileNameWithoutExtension(_CharacterCard.DirectDownloadUri.OriginalString) + ".png");
                        File.Delete(CardDLDir + "\\Skins\\" + Path.GetFileNameWithoutExtension(_CharacterCard.AssociatedSkinCard.DirectDownloadUri.OriginalString) + ".png");

                        ErrorWindow errorWindow = new ErrorWindow(error);
                        errorWindow.Show();
                    }
                }
                else
                {
                    using WebClient wc = new WebClient();

                    try
                    {
                        // A clothing install fetches one image into the Clothing subfolder, named
                        // the same way.
                        await wc.DownloadFileTaskAsync(this._Card.DirectDownloadUri,
                            CardDLDir + "\\Clothing\\" + Path.GetFileNameWithoutExtension(_Card.DirectDownloadUri.OriginalString) + ".png");

                        var gLoaderJson = new List<string>(JsonConvert.DeserializeObject<string[]>(
                            File.ReadAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json")));

                        gLoaderJson.Add(Path.GetFileNameWithoutExtension(_Card.DirectDownloadUri.OriginalString));

                        File.WriteAllText($"{DirInfo.AppdataDir.Value}\\Resources\\InstalledClothingCardsHashes.json",
                            JsonConvert.SerializeObject(gLoaderJson.ToArray(), Formatting.Indented));

                        CardFunctionButton.Content = "Delete";
                        _CardIsInstalled = true;
                    }
                    catch (Exception error)
                    {
                        // Removes the clothing image if the download or the list update failed.
                        File.Delete(CardDLDir + "\\Clothing\\" + Path.GetFileNameWithoutExtension(_Card.DirectDownloadUri.OriginalString) + ".png");

                        ErrorWindow errorWindow = new ErrorWindow(error);
                        errorWindow.Show();
                    }
                }
            }

        }

        #endregion

    }
}
