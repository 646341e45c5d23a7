/*
 * A search and filter panel for the card browser that turns user input into three events. Return
 * in the search box raises OnSearch with the box text; a click on any category checkbox, the
 * hide-installed checkbox or the apply button raises OnNewFiltersApplied with a snapshot of the
 * nine category boxes; a change of card type raises OnTypeChanged. The search box shows "Search
 * cards" while unfocused, and the type box's first, load-time selection raises no event.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VivaLauncher.API.Components;

namespace VivaLauncher.API.CardManager.Controls
{
    /// <summary>
    /// Interaction logic for FilterUserControl.xaml
    /// </summary>
    public partial class FilterUserControl : UserControl
    {
        public FilterUserControl()
        {
            InitializeComponent();
        }

        public event EventHandler<SearchEventArgs> OnSearch;
        public event EventHandler<FilterEventArgs> OnNewFiltersApplied;
        public event EventHandler<TypeChangedEventArgs> OnTypeChanged;

        /// <summary>
        /// Each filter is true only when its box is checked; unchecked and indeterminate (null)
        /// both read as false.
        /// </summary>
        public bool AccessoryFilter => AccessoriesCheckBox.IsChecked == true;
        public bool JacketFilter => JacketCheckBox.IsChecked == true;
        public bool PantsFilter => PantsCheckBox.IsChecked == true;
        public bool PantyFilter => PantiesCheckBox.IsChecked == true;
        public bool ShirtFilter => ShirtCheckBox.IsChecked == true;
        public bool ShoesFilter => ShoesCheckBox.IsChecked == true;
        public bool SkirtFilter => SkirtCheckBox.IsChecked == true;
        public bool StockingsFilter => StockingsCheckBox.IsChecked == true;
        public bool SwimsuitFilter => SwimsuitCheckBox.IsChecked == true;
        /// <summary>
        /// Not part of FilterEventArgs; listeners of OnNewFiltersApplied read it from this
        /// property.
        /// </summary>
        public bool CardInstalledFilter => HideInstalledCardsCheckbox.IsChecked == true;

        /// <summary>
        /// Clears the box only when it holds exactly the prompt text, so a real query survives
        /// regaining focus.
        /// </summary>
        private void SearchBarTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (SearchBarTextBox.Text == "Search cards")
                SearchBarTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Only Return triggers a search; the text is passed untrimmed and may be empty.
        /// </summary>
        private void SearchBarTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (OnSearch != null)
                    OnSearch(this, new SearchEventArgs(SearchBarTextBox.Text));
            }
        }

        private void AccessoriesCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void JacketCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void PantiesCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void PantsCheckBox_OnClicked(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void ShirtCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void ShoesCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void SkirtCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void StockingsCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void SwimsuitCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void ApplyFiltersButton_OnClicked(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        private void HideInstalledCardsCheckbox_OnClicked(object sender, RoutedEventArgs e)
        {
            TriggerFiltersChanged();
        }

        /// <summary>
        /// Builds a fresh snapshot from all nine boxes on each call, so every trigger sends the
        /// full filter state, not only the box that changed; nothing is raised when no one has
        /// subscribed.
        /// </summary>
        private void TriggerFiltersChanged()
        {
            FilterEventArgs filterEventArgs = new FilterEventArgs(AccessoryFilter, JacketFilter, PantsFilter, PantyFilter, ShirtFilter, ShoesFilter, SkirtFilter, StockingsFilter, SwimsuitFilter);
            OnNewFiltersApplied?.Invoke(this, filterEventArgs);
        }

        /// <summary>
        /// Setting SelectedIndex raises SelectionChanged once; _startup swallows that first event
        /// so loading the control reports no type change.
        /// </summary>
        private void TypeComboBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            TypeComboBox.Items.Add("Clothing");
            TypeComboBox.Items.Add("Characters");
            TypeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Always restores the prompt, replacing whatever was typed; a search must be sent with
        /// Return before the box loses focus.
        /// </summary>
        private void SearchBatTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            SearchBarTextBox.Text = "Search cards";
        }

        /// <summary>
        /// Counts selection changes; only the first one is skipped.
        /// </summary>
        private int _startup = 0;
        private void TypeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_startup > 0)
            {
                TriggerTypeChanged();
            }
            _startup++;
        }

        private void TriggerTypeChanged()
        {
            OnTypeChanged?.Invoke(this, new TypeChangedEventArgs());
        }
    }

    #region EventArgs

    /// <summary>
    /// Holds the search box text at the moment Return was pressed.
    /// </summary>
    public class SearchEventArgs
    {
        public string SearchParameters { get; private set; }

        public SearchEventArgs(string param)
        {
            SearchParameters = param;
        }
    }

    /// <summary>
    /// Filter flags are nullable, but FilterUserControl always passes plain true or false; the
    /// parameterless constructor leaves all of them null.
    /// </summary>
    public class FilterEventArgs
    {
        public bool? Accessory { get; set; }
        public bool? Jacket { get; set; }
        public bool? Pants { get; set; }
        public bool? Panty { get; set; }
        public bool? Shirt { get; set; }
        public bool? Shoes { get; set; }
        public bool? Skirt { get; set; }
        public bool? Stockings { get; set; }
        public bool? Swimsuit { get; set; }

        public FilterEventArgs()
        {}

        public FilterEventArgs(bool? accessoryFilter, bool? jacketFilter, bool? pantsFilter, bool? pantyFilter,
            bool? shirtFilter, bool? shoesFilter, bool? skirtFilter, bool? stockingsFilter, bool? swimsuitFilter)
        {
            Accessory = accessoryFilter;
            Jacket = jacketFilter;
            Pants = pantsFilter;
            Panty = pantyFilter;
            Shirt = shirtFilter;
            Shoes = shoesFilter;
            Skirt = skirtFilter;
            Stockings = stockingsFilter;
            Swimsuit = swimsuitFilter;
        }
    }

    /// <summary>
    /// Carries no data; it only signals that the type selection moved.
    /// </summary>
    public class TypeChangedEventArgs
    {
        public TypeChangedEventArgs() {}
    }

    #endregion
}
