/*
 * Fetches the card catalogue from the server, splits it into pages of twelve and shows one page at
 * a time in twelve CardImageUC slots. On load, the response's first array becomes character cards,
 * each paired with a skin, and the second array becomes clothing cards. Both lists are then cut
 * into pages. The combo box picks the card type and resets to page one, the next and back buttons
 * move within that type's pages, and SetCurrentVersion passes the game version to every slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using VivaLauncher;
using VivaLauncher.API.CardManager;
using VivaLauncher.API.Components;

namespace VivaLauncher.API.CardManager
{
    using VivaLauncher;

    public partial class CardManagerWindow
    {
        /// <summary>
        /// Full lists built once on load; the page lists below are slices of these.
        /// </summary>
        private List<Card> ClothingCards { get; set; }
        private List<CharacterCard> CharacterCards { get; set; }

        List<List<Card>> ClothingCardSets;
        List<List<CharacterCard>> CharacterCardSets;

        private AvailableGameVersion _CurrentGameVersion;

        /// <summary>
        /// Holds Clothing, the first enum member, until the combo box selection sets it.
        /// </summary>
        CardType CurrentCardType;

        /// <summary>
        /// One-based page number within the current type's page list.
        /// </summary>
        int currentPage = 1;

        enum CardType
        {
            Clothing,
            Character
        }

        public CardManagerWindow()
        {
            CharacterCards = new List<CharacterCard>();
            ClothingCards = new List<Card>();

            new System.Windows.Forms.ListView();
            new System.Windows.Forms.ImageList();

            InitializeComponent();
        }

        private async void CardWindow_OnLoaded(object sender, RoutedEventArgs e)
        {

            var cardTypes = new List<string>();

            cardTypes.Add("Characters");
            cardTypes.Add("Clothing");

            CardTypeCombobox.ItemsSource = cardTypes;

            var client = new HttpClient();

            CardResponse[][] response;
            try
            {
                // Only an HttpRequestException, including a non-success status raised by
                // EnsureSuccessStatusCode, shows an error and closes the window. Index 0 of the
                // parsed response is read as character and skin entries, and index 1 as clothing
                // entries.
                response = CardResponse.CardResponseFromJson(await (await client.GetAsync("https://cards.example/api/cards")).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            }
            catch (HttpRequestException exception)
            {
                new ErrorWindow(exception).Show();
                Close();
                return;
            }

            for (int i = 0; i < response[0].Length; i++)
            {
                // Each Character entry is paired with the entry right after it as its skin, and
                // other entries never start a card. So [A character, A skin, B character, B skin]
                // yields two cards.
                if (response[0][i].Type == TypeEnum.Character)
                {
                    CharacterCard charcard = new CharacterCard(new Card(response[0][i]), new Card(response[0][i + 1]));
                    CharacterCards.Add(charcard);
                }
            }

            for (int i = 0; i < response[1].Length; i++)
            {
                ClothingCards.Add(new Card(response[1][i]));
            }

            CharacterCardSets = SplitList(CharacterCards);
            ClothingCardSets = SplitList(ClothingCards);

            // Setting the index raises the selection handler, which sets CurrentCardType to
            // Character and draws page one. The call below then draws page one again with that
            // type.
            CardTypeCombobox.SelectedIndex = 0;

            SetCardImages(1, CurrentCardType);
        }

        private async void SetCardImages(int cardSet, CardType type)
        {
            // Slots are hidden first; SetCard shows each slot it fills, so on a short page or an
            // empty list the slots past the last card stay hidden.
            foreach (CardImageUC cardSpace in new[] { CardSpace1, CardSpace2, CardSpace3, CardSpace4, CardSpace5, CardSpace6, CardSpace7, CardSpace8, CardSpace9, CardSpace10, CardSpace11, CardSpace12 })
                cardSpace.Visibility = Visibility.Hidden;

            if (type == CardType.Character)
            {
                try
                {
                    // cardSet is one-based. A type with no cards has no pages, so this index
                    // throws ArgumentOutOfRangeException, and a short page throws
                    // IndexOutOfRangeException at its first missing card. Both are swallowed and
                    // the rest of the slots stay hidden: a 3-card page fills slots 1 to 3 and
                    // stops at cards[3].
                    var cards = CharacterCardSets[cardSet - 1].ToArray();

                    CardSpace1.SetCard(cards[0]);
                    CardSpace2.SetCard(cards[1]);
                    CardSpace3.SetCard(cards[2]);
                    CardSpace4.SetCard(cards[3]);
                    CardSpace5.SetCard(cards[4]);
                    CardSpace6.SetCard(cards[5]);
                    CardSpace7.SetCard(cards[6]);
                    CardSpace8.SetCard(cards[7]);
                    CardSpace9.SetCard(cards[8]);
                    CardSpace10.SetCard(cards[9]);
                    CardSpace11.SetCard(cards[10]);
                    CardSpace12.SetCard(cards[11]);
                }
                catch (ArgumentOutOfRangeException)
                {

                }
                catch (IndexOutOfRangeException)
                {

                }
            }
            else
            {
                try
                {
                    // Same one-based paging and stopping rule as the character branch.
                    var cards = ClothingCardSets[cardSet - 1].ToArray();

                    CardSpace1.SetCard(cards[0]);
                    CardSpace2.SetCard(cards[1]);
                    CardSpace3.SetCard(cards[2]);
                    CardSpace4.SetCard(cards[3]);
                    CardSpace5.SetCard(cards[4]);
                    CardSpace6.SetCard(cards[5]);
                    CardSpace7.SetCard(cards[6]);
                    CardSpace8.SetCard(cards[7]);
                    CardSpace9.SetCard(cards[8]);
                    CardSpace10.SetCard(cards[9]);
                    CardSpace11.SetCard(cards[10]);
                    CardSpace12.SetCard(cards[11]);
                }
                catch (ArgumentOutOfRangeException)
                {

                }
                catch (IndexOutOfRangeException)
                {

                }
            }
        }

        /// <summary>
        /// Cuts the list with GetRange into consecutive chunks of at most 12. For example, 25 cards
        /// give chunks of 12, 12 and 1, and an empty list gives no chunks.
        /// </summary>
        List<List<CharacterCard>> SplitList(List<CharacterCard> list)
        {
            var cardList = new List<List<CharacterCard>>();

            for (int i = 0; i < list.Count; i += 12)
                cardList.Add(list.GetRange(i, Math.Min(12, list.Count - i)));

            return cardList;
        }
        List<List<Card>> SplitList(List<Card> list)
        {
            var cardList = new List<List<Card>>();

            for (int i = 0; i < list.Count; i += 12)
                cardList.Add(list.GetRange(i, Math.Min(12, list.Count - i)));

            return cardList;
        }
        /// <summary>
        /// Must run before any install or delete, since each slot's button reads the version and
        /// download folder set here.
        /// </summary>
        public void SetCurrentVersion(AvailableGameVersion version)
        {
            _CurrentGameVersion = version;

            CardSpace1.SetCurrentVersion(version);
            CardSpace2.SetCurrentVersion(version);
            CardSpace3.SetCurrentVersion(version);
            CardSpace4.SetCurrentVersion(version);
            CardSpace5.SetCurrentVersion(version);
            CardSpace6.SetCurrentVersion(version);
            CardSpace7.SetCurrentVersion(version);
            CardSpace8.SetCurrentVersion(version);
            CardSpace9.SetCurrentVersion(version);
            CardSpace10.SetCurrentVersion(version);
            CardSpace11.SetCurrentVersion(version);
            CardSpace12.SetCurrentVersion(version);
        }
        private void NextPageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // With 25 cards there are 3 pages, so Next does nothing once currentPage reaches 3.
            int pageCount = CurrentCardType == CardType.Character ? CharacterCardSets.Count : ClothingCardSets.Count;

            if (currentPage < pageCount)
            {
                SetCardImages(currentPage + 1, CurrentCardType);
                currentPage++;
            }

        }

        private void BackPageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Back never goes below page 1.
            if (currentPage > 1)
            {
                SetCardImages(currentPage - 1, CurrentCardType);
                currentPage--;
            }
        }

        private void CardTypeCombobox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The combo items are the plain strings added on load, so ToString returns the label
            // itself, and any label other than Characters selects clothing.
            if (CardTypeCombobox.SelectedItem.ToString() == "Characters")
            {
                CurrentCardType = CardType.Character;
                currentPage = 1;
                SetCardImages(1, CardType.Character);
            }
            else
            {
                CurrentCardType = CardType.Clothing;
                currentPage = 1;
                SetCardImages(1, CardType.Clothing);

            }
        }
    }
}
