/*
 * Settings window that shows the game install folder and the option to remove deprecated betas,
 * and stores changes through Configuration.PersistentData.ReadFromFile. It also opens the update
 * manager, the AppData folder or the issue tracker on request. The _Startup flag keeps the radio
 * buttons' Checked handlers from saving while the window sets their initial state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VivaLauncher
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {

        public SettingsWindow()
        {
            // Set before InitializeComponent so that Checked events raised while the XAML loads
            // are ignored; the field initializer below runs earlier than this line, so this
            // assignment decides the value.
            _Startup = true;
            InitializeComponent();

        }

        private bool _Startup = false;
        
        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            GameInstallDirectorylabel.Content = DirInfo.ExecutablesDir.Value;
            GameInstallDirectorylabel.ToolTip =
                $"Game executable path at: {DirInfo.ExecutablesDir.Value}\\[VersionName]\\vivaproject.exe";


            // Both radios are cleared and then set from the stored value while _Startup is still
            // true, so the handlers do not write back the value that was just read.
            RemoveDepreciatedBetasRadioOn.IsChecked = false;
            RemoveDepreciatedBetasRadioOff.IsChecked = false;

            RemoveDepreciatedBetasRadioOn.IsChecked = Configuration.PersistentData.ReadFromFile().RemoveDepreciatedBetas;
            RemoveDepreciatedBetasRadioOff.IsChecked = !Configuration.PersistentData.ReadFromFile().RemoveDepreciatedBetas;
            _Startup = false;
        }

        private void UpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            UpdateManagerWindow updateManager = new UpdateManagerWindow();
            updateManager.ShowDialog();
        }

        private void BrowseButtonLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = true;
                // A cancelled dialog returns early and leaves both the label and the stored
                // directory unchanged.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                GameInstallDirectorylabel.Content = dialog.SelectedPath;
                GameInstallDirectorylabel.ToolTip = 
                    $"Game executable path at: {dialog.SelectedPath}\\[VersionName]\\vivaproject.exe";
                Configuration.PersistentData.ReadFromFile().GameInstallDirectory = dialog.SelectedPath;
            }

        }

        private void RemoveDepreciatedBetasRadioOn_OnChecked(object sender, RoutedEventArgs e)
        {
            if (_Startup)
                return;
            Configuration.PersistentData.ReadFromFile().RemoveDepreciatedBetas = true;
        }

        private void RemoveDepreciatedBetasRadioOff_OnChecked(object sender, RoutedEventArgs e)
        {
            if (_Startup)
                return;
            Configuration.PersistentData.ReadFromFile().RemoveDepreciatedBetas = false;
        }

        private void BrowseButtonLabel_OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void BrowseButtonLabel_OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void AppdataButton_OnClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the folder path in the file manager and the web
            // address in the default browser, which starting them as programs would not do.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DirInfo.AppdataDir.Value) { UseShellExecute = true });
        }

        private void BitbucketButton_OnClicked(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://bitbucket.org/example-user/example-launcher/issues") { UseShellExecute = true });
        }
    }
}
