/*
 * Loads the card catalogue once when the window opens, pairs each character entry with the entry
 * after it as its skin, and sorts characters, skins and clothing by full name. It rebuilds the
 * list box whenever the filter bar reports a search, new filters or a type change. FilterCards
 * picks the character or clothing pass from the type combo box. Each pass clears the list, keeps a
 * card only if it passes the installed, search and, for clothing, category checks, then adds
 * alternately shaded CardListItems and refreshes the info line with the catalogue size and the
 * match count.
 */
using Data.DbModels;
using Data.JsonModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using VivaLauncher.API.CardManager.Controls;

namespace VivaLauncher.API.CardManager
{
    /// <summary>
    /// Interaction logic for CardManager.xaml
    /// </summary>
    public partial class CardManager : Window
    {
        /// <summary>
        /// Latest arguments reported by the filter bar through OnNewFiltersApplied.
        /// </summary>
        private FilterEventArgs _filterEventArgs;
        /// <summary>
        /// Built once per window from the persisted API segment type, so a changed setting only
        /// affects windows created afterwards.
        /// </summary>
        private string _apiEndpoint = ServerAddress.Resolve($"https://card-catalog.example/{Configuration.PersistentData.ReadFromFile().APISegmentType}/cards");
        /// <summary>
        /// These three arrays are filled, sorted by FullName, in Window_OnLoaded and stay null
        /// until the catalogue has loaded.
        /// </summary>
        public CharacterCardModel[] CharacterCardModels { get; private set; }
        public CharacterSkinCardModel[] CharacterSkinCardModels { get; private set; }
        public ClothingCardModel[] ClothingCardModels { get; private set; }
        /// <summary>
        /// Set through SetCurrentVersion; every CardListItem is created with its VersionName.
        /// </summary>
        private GameVersionModel Version { get; set; }
        public CardManager()
        {
            // All nine flags start as true until the filter bar first reports new filters.
            _filterEventArgs = new FilterEventArgs(true, true, true, true, true, true, true, true, true);
            InitializeComponent();
        }
        /// <summary>
        /// Gives each list item the list box's width and shades every second item (the second,
        /// fourth and so on), because doColor starts false and flips after each item.
        /// </summary>
        private void CardListView_OnLoaded(object sender, RoutedEventArgs e)
        {
            bool doColor = false;
            foreach (var item in CardListView.Items)
            {
                var cardListItem = (CardListItem)item;
                cardListItem.Width = CardListView.Width;
                if (doColor)
                    cardListItem.ControlCanvas.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(223, 193, 149));
                doColor = !doColor;
            }
        }
        /// <summary>
        /// Every one of these filter bar events ends in a full FilterCards rebuild.
        /// </summary>
        private void FilterBar_OnLoaded(object sender, RoutedEventArgs e)
        {
            FilterBar.OnSearch += FilterBar_OnSearch;
            FilterBar.SearchBarTextBox.TextChanged += SearchBarTextBox_TextChanged;
            FilterBar.OnNewFiltersApplied += FilterBar_OnNewFiltersApplied;
            FilterBar.OnTypeChanged += FilterBar_OnTypeChanged;
        }
        private void FilterBar_OnTypeChanged(object sender, TypeChangedEventArgs e)
        {
            // The category checkboxes are enabled only for "All Cards" or "Clothing", since only
            // the clothing pass reads the category filters; the list is then rebuilt for the new
            // type.
            if (FilterBar.TypeComboBox.SelectedItem.ToString() == "All Cards" ||
               FilterBar.TypeComboBox.SelectedItem.ToString() == "Clothing")
            {
                FilterBar.AccessoriesCheckBox.IsEnabled = true;
                FilterBar.JacketCheckBox.IsEnabled = true;
                FilterBar.PantsCheckBox.IsEnabled = true;
                FilterBar.PantiesCheckBox.IsEnabled = true;
                FilterBar.ShirtCheckBox.IsEnabled = true;
                FilterBar.ShoesCheckBox.IsEnabled = true;
                FilterBar.SkirtCheckBox.IsEnabled = true;
                FilterBar.StockingsCheckBox.IsEnabled = true;
                FilterBar.SwimsuitCheckBox.IsEnabled = true;
            }
            else
            {
                FilterBar.AccessoriesCheckBox.IsEnabled = false;
                FilterBar.JacketCheckBox.IsEnabled = false;
                FilterBar.PantsCheckBox.IsEnabled = false;
                FilterBar.PantiesCheckBox.IsEnabled = false;
                FilterBar.ShirtCheckBox.IsEnabled = false;
                FilterBar.ShoesCheckBox.IsEnabled = false;
                FilterBar.SkirtCheckBox.IsEnabled = false;
                FilterBar.StockingsCheckBox.IsEnabled = false;
                FilterBar.SwimsuitCheckBox.IsEnabled = false;
            }

            FilterCards();
        }
        private void FilterBar_OnNewFiltersApplied(object sender, FilterEventArgs e)
        {
            // Stores the new arguments before rebuilding the list.
            _filterEventArgs = e;
            FilterCards();
        }
        private void FilterBar_OnSearch(object sender, SearchEventArgs e)
        {
            FilterCards();
        }
        private void SearchBarTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
        }
        /// <summary>
        /// Downloads the catalogue JSON, builds the three sorted arrays, then fills the list and
        /// the info line; any exception on this path is shown in an ErrorWindow and does not
        /// propagate out of the handler.
        /// </summary>
        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                var response = CardResponse.CardResponseFromJson(await httpClient.GetStringAsync(_apiEndpoint));
                var characters = new List<CharacterCardModel>();
                var skins = new List<CharacterSkinCardModel>();
                // response[0] holds character entries in pairs, with each Character entry
                // followed by its skin. For [charA, skinA, charB, skinB], i = 0 and i = 2 give
                // characters from charA and charB and skins from skinA and skinB; i = 1 and i = 3
                // are passed over because their type is not Character.
                for (var i = 0; i < response[0].Length; i++)
                {
                    if (response[0][i].Type == TypeEnum.Character)
                    {
                        try
                        {
                            // Both models take the same two entries in opposite order: the
                            // character gets (card, skin), the skin gets (skin, card). If either
                            // constructor throws ArgumentException the whole pair is dropped, so
                            // characters and skins stay in step.
                            var charCard = new CharacterCardModel(new ClothingCardModel(response[0][i]), new ClothingCardModel(response[0][i + 1]));
                            var skinCard = new CharacterSkinCardModel(new ClothingCardModel(response[0][i + 1]), new ClothingCardModel(response[0][i]));
                            characters.Add(charCard);
                            skins.Add(skinCard);
                        }
                        catch (ArgumentException)
                        {
                            //skip
                        }
                    }
                }

                var clothing = new List<ClothingCardModel>();
                // response[1] holds clothing entries; one that throws ArgumentException is skipped
                // and the rest are still read.
                for (var i = 0; i < response[1].Length; i++)
                {
                    try
                    {
                        clothing.Add(new ClothingCardModel(response[1][i]));
                    }
                    catch (ArgumentException)
                    {
                        //Skip if there is an issue with user input
                    }
                }

                // The filter passes add cards in array order, so this sort fixes the order the
                // list shows.
                this.CharacterCardModels = characters.OrderBy(x => x.FullName).ToArray();
                this.ClothingCardModels = clothing.OrderBy(x => x.FullName).ToArray();
                this.CharacterSkinCardModels = skins.OrderBy(x => x.FullName).ToArray();

                FilterCards();
                // The total counts characters plus clothing; skins are only shown together with
                // their character.
                UpdateInfoTextblock(CharacterCardModels.Length + ClothingCardModels.Length, CardListView.Items.Count);
            }
            catch (Exception ex)
            {
                new ErrorWindow(ex).Show();
            }
        }
        private void Window_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            //Iterate over all controls and resize them so they fit nicely in new dimensions
            List<CardListItem> items = new List<CardListItem>();
            // Items are copied into a list first, then each is resized to the list box's current
            // width and height.
            foreach (var item in CardListView.Items)
            {
                items.Add((CardListItem)item);
            }
            foreach (var item in items)
            {
                item.SetSize(new Size(CardListView.Width, CardListView.Height));
            }
            // The filter bar keeps a fixed height of 100 and follows the window's new width.
            FilterBar.Height = 100;
            FilterBar.Width = e.NewSize.Width;
        }
        /// <summary>
        /// Applying filtering to OnlineCardListItems
        /// </summary>
        private void FilterCards()
        {
            // Only "Characters" and "Clothing" have a pass; any other selection, such as "All
            // Cards", leaves the current list as it is.
            switch (FilterBar.TypeComboBox.SelectedItem.ToString())
            {
                case "Characters":
                    FilterCharacterCards();
                    break;

                case "Clothing":
                    FilterClothingCards();
                    break;
            }
        }
        /// <summary>
        /// Applies search and hide installed filters to CharacterCardModel
        /// </summary>
        private void FilterCharacterCards()
        {
            // An empty box and the placeholder text "Search cards" both count as no search.
            string searchText = "";
            if (!string.IsNullOrEmpty(FilterBar.SearchBarTextBox.Text) && FilterBar.SearchBarTextBox.Text != "Search cards")
                searchText = FilterBar.SearchBarTextBox.Text;
            string[] installedCardFileNames = { };

            // The list is rebuilt from scratch, so shading and the match count start over.
            CardListView.Items.Clear();

            bool showCard;
            // installedCardFileNames stays empty unless the installed filter is on.
            if (FilterBar.CardInstalledFilter)
            {
                if (!File.Exists(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCards.json"))
                {
                    List<string> writeOut = new List<string>();
                    File.WriteAllText(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCards.json", JsonConvert.SerializeObject(writeOut.ToArray()));
                    installedCardFileNames = writeOut.ToArray();
                }
                else
                {
                    installedCardFileNames = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCards.json"));
                }
            }

            bool doColor = true;
            foreach (var card in CharacterCardModels)
            {
                // showCard starts true for each card and every check below can only clear it.
                showCard = true;

                //Hide installed cards
                if(installedCardFileNames.Contains(card.GetCardFileName()))
                {
                    showCard = false;
                }
                //Apply search
                if (searchText is object && card.GetCardName().IndexOf(searchText, 0, StringComparison.CurrentCultureIgnoreCase) < 0 && searchText != "" && !card.GetCardName().Contains(searchText))
                {
                    // A card is dropped when the search is non-empty and its name contains the
                    // text neither ignoring case nor exactly; searching "ann" keeps "Anna",
                    // because the case-insensitive IndexOf finds it at 0.
                    showCard = false;
                }
                //Apply filtering
                if (showCard)
                {
                    // Needs Version to be set beforehand. The skin is matched by
                    // AssociatedSkinCardID, and FirstOrDefault passes null when no skin has that
                    // ID.
                    var cardListItem = new CardListItem(Version.VersionName);
                    cardListItem.SetCard(card, CharacterSkinCardModels.Where(x => x.ID == card.AssociatedSkinCardID).FirstOrDefault());
                    // doColor starts true here, so the first, third and so on listed cards get the
                    // shaded background.
                    if (doColor)
                    {
                        doColor = !doColor;
                        cardListItem.ControlGrid.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(223, 193, 149));
                        cardListItem.ControlCanvas.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(223, 193, 149));
                    }
                    else
                    {
                        doColor = !doColor;
                    }
                    CardListView.Items.Add(cardListItem);
                }

                // Runs once per catalogue card, so after the loop the info line shows the final
                // match count.
                UpdateInfoTextblock(CharacterCardModels.Length, CardListView.Items.Count);
            }
        }
        /// <summary>
        /// Apply search and installed filters to ClothingCardModel
        /// </summary>
        private void FilterClothingCards()
        {
            string searchText = "";
            if (!string.IsNullOrEmpty(FilterBar.SearchBarTextBox.Text) && FilterBar.SearchBarTextBox.Text != "Search cards")
                searchText = FilterBar.SearchBarTextBox.Text;

            CardListView.Items.Clear();

            bool showCard;
            // All installed clothing rows are read once before the loop, and the checks below
            // compare against that array.
            using VivaDbContext ctx = new VivaDbContext();

            var clothingCards = ctx.InstalledClothingCards.ToArray();

            bool doColor = true;
            foreach (var card in ClothingCardModels)
            {
                // Each card is checked inside its own try, so an exception while checking or
                // adding one card drops only that card and the pass goes on.
                try
                {
                    // With the installed filter on, a card is kept only if its Id appears among
                    // the installed clothing rows.
                    showCard = true;
                    //Keep only installed cards if that filter is applied
                    if (showCard && FilterBar.CardInstalledFilter)
                        showCard = clothingCards.Any(x => x.Id == card.Id);
                    //Apply search
                    if (searchText is object && card.GetCardName().IndexOf(searchText, 0, StringComparison.CurrentCultureIgnoreCase) < 0 && searchText != "" && !card.GetCardName().Contains(searchText))
                    {
                        // Same search rule as the character pass.
                        showCard = false;
                    }
                    //Apply filtering
                    if (showCard)
                    {
                        // The card's category selects the matching filter bar flag; a category
                        // outside the nine listed cases is always hidden.
                        switch (card.CardCategory)
                        {
                            case ClothingCardModel.CardCategoryEnum.Accessories:
                                showCard = FilterBar.AccessoryFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Jacket:
                                showCard = FilterBar.JacketFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Pants:
                                showCard = FilterBar.PantsFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Panty:
                                showCard = FilterBar.PantyFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Shirt:
                                showCard = FilterBar.ShirtFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Shoes:
                                showCard = FilterBar.ShoesFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Skirt:
                                showCard = FilterBar.SkirtFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Stockings:
                                showCard = FilterBar.StockingsFilter;
                                break;

                            case ClothingCardModel.CardCategoryEnum.Swimsuit:
                                showCard = FilterBar.SwimsuitFilter;
                                break;

                            default:
                                showCard = false;
                                break;
                        }
                    }

                    if (showCard)
                    {
                        var cardListItem = new CardListItem(Version.VersionName);
                        cardListItem.SetCard(card);
                        // Same shading as the character pass, starting with the first listed card.
                        if (doColor)
                        {
                            doColor = !doColor;
                            cardListItem.ControlGrid.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(223, 193, 149));
                            cardListItem.ControlCanvas.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(223, 193, 149));
                        }
                        else
                        {
                            doColor = !doColor;
                        }
                        CardListView.Items.Add(cardListItem);
                    }

                    // Updated after every card, so the info line ends showing the final match
                    // count.
                    UpdateInfoTextblock(ClothingCardModels.Length, CardListView.Items.Count);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Must be called before the list is filled, because each CardListItem is built from this
        /// version's name.
        /// </summary>
        internal void SetCurrentVersion(GameVersionModel availableGameVersion)
        {
            this.Version = availableGameVersion;
        }
        private void UpdateInfoTextblock(int maxCount, int filterCount)
        {
            // With 120 catalogue cards and 7 matches this shows "API Card count: 120" above "Cards
            // matching current filters: 7".
            StringBuilder sb = new StringBuilder($"API Card count: {maxCount}\n");
            sb.AppendLine($"Cards matching current filters: {filterCount}");
            InfoTextBlock.Text = sb.ToString();
        }
        private void HideInstalledCardsCheckbox_OnClicked(object sender, RoutedEventArgs e)
        {
            // Rebuilds the list with the current filters.
            FilterCards();
        }
    }
}
