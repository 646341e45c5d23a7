/*
 * Lets the user type a code, sends it to the API through the handler given by SetAPI, and raises
 * OnCodeRedeemed with the returned version before closing the window. SetAPI has to be called
 * before any redeem attempt, because RedeemKey uses the API field directly. Pressing Enter in the
 * text box and clicking the redeem button both run the same RedeemKey path.
 */
using System;
using System.Windows;
using System.Windows.Input;
using VivaLauncher.API;

namespace VivaLauncher
{
    /// <summary>
    /// Interaction logic for RedeemWindow.xaml
    /// </summary>
    public partial class RedeemWindow : Window
    {
        public event EventHandler<RedeemedEventArgs> OnCodeRedeemed;

        private APIHandler API;

        private MainWindow _mainWindowWithBackground;

        private MainWindow _mainWindow;

        public RedeemWindow()
        {
            InitializeComponent();
        }

        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            CodeTextBox.Text = "Enter your code here";
        }

        public void SetAPI(APIHandler handler)
        {
            API = handler;
        }

        private async void RedeemKey()
        {
            // Item1 of the result is used as the success flag and Item2 as the version that was
            // redeemed.
            var tuple = await API.RedeemCodeAsync(CodeTextBox.Text);


            Data.DbModels.GameVersionModel results;

            using (VivaDbContext context = new VivaDbContext())
            {
                // The returned version name is looked up by key in the local database; the event
                // is raised only when that version is not already listed, and nothing is shown
                // when it is.
                results = context.AvailableGameVersions.Find(tuple?.Item2?.VersionName);
            }

            if (results == null)
            {
                if (tuple.Item1)
                {
                    TriggerCodeRedeemed(tuple.Item2);
                }

                else
                {
                    CodeTextBox.Text = "403 Invalid code. Double check code and try again.";
                }
            }

        }

        private void RedeemButton_OnClick(object sender, RoutedEventArgs e)
        {
            RedeemKey();
        }

        private void CodeTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                RedeemKey();
            }
        }

        private void CencelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected virtual void TriggerCodeRedeemed(API.Components.APIVersion version)
        {
            OnCodeRedeemed?.Invoke(this,new RedeemedEventArgs(version, CodeTextBox.Text));
            Close();
        }

        private void CodeTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // Only the placeholder is cleared on focus, so text the user already typed is kept.
            if (CodeTextBox.Text == "Enter your code here")
            {
                CodeTextBox.Text = string.Empty;
            }
        }
    }
}
