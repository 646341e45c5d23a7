/*
 * Checks a Squirrel update feed for new launcher releases and shows the latest version; on request
 * it downloads and applies them, adding each step to an on-screen log with a timestamp. The
 * constructor loads settings from the persistent JSON file, or creates and saves them if the file
 * is missing. Radio buttons guarded by WindowStartup turn launcher update checks on or off.
 * ExecuteAutomaticUpdateAsync lets other code run the same download-and-apply path without using
 * the buttons.
 */
using Newtonsoft.Json;
using Squirrel;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VivaLauncher
{
    /// <summary>
    /// Interaction logic for UpdateManagerWindow.xaml
    /// </summary>
    public partial class UpdateManagerWindow : Window
    {
        public UpdateManagerWindow()
        {
            // Deserializing runs PersistentData's constructor and setters, and those rewrite the
            // file as they go.
            if (File.Exists(DirInfo.PersistentDir.Value))
            {
                Persistant = JsonConvert.DeserializeObject<PersistentData>(File.ReadAllText(DirInfo.PersistentDir.Value));
            }

            else
            {
                // The new object already saved its defaults in its constructor; the WriteAllText
                // below writes the same content again.
                Persistant = new PersistentData();
                Persistant.GameUpdateChecks = true;
                File.WriteAllText(DirInfo.PersistentDir.Value,JsonConvert.SerializeObject(Persistant, Formatting.Indented));
            }
            InitializeComponent();
        }

        private bool AutoUpdate { get; set; }

        private bool WindowStartup { get; set; }

        public async Task ExecuteAutomaticUpdateAsync()
        {
            await ForceApplyUpdates();
        }

        private PersistentData Persistant;

        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            // WindowStartup stays true while the radios are set below, so they are not saved back;
            // CheckForUpdates is not awaited, so the flag is cleared while the check is still
            // running.
            WindowStartup = true;
            Log("Begin update manager log");
            Log("Event Window_OnLoaded triggered");

            Title = "Update Manager v0.0.1a";
            TopLabel.Content =
                "Manage the updating of the launcher here, as well as a few additional update related settings.";
            CurrentVersionLabel.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            LatestVersionLabel.Content = "Checking...";
            // Only the on state is set here; when the option is off, neither radio changes from
            // its XAML default.
            if (Persistant.LauncherUpdateChecks)
            {
                AutoUpdateRadioOn.IsChecked = true;
                AutoUpdateRadioOff.IsChecked = false;
            }

            CheckForUpdates();

            WindowStartup = false;
        }

        private async Task CheckForUpdates()
        {
            Log("Checking for update...");

            using (var mgr =
                new UpdateManager("https://launcher.example/Launcher/Updates/"))
            {
                try
                {
                    // ReleasesToApply holds the releases not yet installed; the first entry's
                    // version is shown, and with none the running assembly's own version is shown.
                    var updateInfo = await mgr.CheckForUpdate();
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        LatestVersionLabel.Content = updateInfo.ReleasesToApply.First().Version.ToString();
                    }

                    else
                    {
                        LatestVersionLabel.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    }
                }
                catch (Exception e)
                {
                    Log("An error occurred while checking for updates");
                    ErrorWindow errorWindow = new ErrorWindow(e);
                    errorWindow.Show();
                }
            }

            Log("Update check complete");
        }

        /// <summary>
        /// Overload used by the check button: it disables that button during the check and lists
        /// each pending release in the log instead of updating the version label.
        /// </summary>
        private async Task CheckForUpdates(System.Windows.Controls.Button button)
        {
            Log("Checking for update...");
            button.IsEnabled = false;
            using (var mgr =
                new UpdateManager("https://launcher.example/Launcher/Updates/"))
            {
                try
                {
                    var updateInfo = await mgr.CheckForUpdate();
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        foreach (var release in updateInfo.ReleasesToApply)
                        {
                            Log("Found update " + release.EntryAsString);
                        }
                    }
                    else
                    {
                        Log("No updates detected. Assembly up to date");
                    }
                }

                catch (Exception e)
                {
                    Log("An error occurred while checking for updates");
                    new ErrorWindow(e).Show();
                }
            }

            button.IsEnabled = true;
        }

        private async Task ForceApplyUpdates()
        {
            Log("Fetching updates...");
            using (var mgr =
                new UpdateManager("https://launcher.example/Launcher/Updates/"))
            {
                try
                {
                    var updateInfo = await mgr.CheckForUpdate();
                    // Nothing is logged when no releases are pending, so the log ends at Fetching
                    // updates.
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        foreach (var release in updateInfo.ReleasesToApply)
                        {
                            Log("fetched update " + release.EntryAsString);
                        }

                        Log("Done!");
                        Log($"Fetched {updateInfo.ReleasesToApply.Count} updates");
                        Log("Downloading updates...");
                        await mgr.DownloadReleases(updateInfo.ReleasesToApply);
                        Log("Done!");
                        Log("Applying updates. The launcher may restart or prompt for a manual restart");

                        await mgr.ApplyReleases(updateInfo);
                        Log("Done! Restart the launcher!");
                    }
                }

                catch (Exception e)
                {
                    Log("An error occurred while checking for updates");
                    new ErrorWindow(e).Show();
                }
            }
        }

        private void AutoUpdateRadioOn_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!WindowStartup)
            {
                Log("Event AutoUpdateRadioOn_OnChecked triggered");
                Persistant.LauncherUpdateChecks = true;
            }
        }

        private void AutoUpdateRadioOff_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!WindowStartup)
            {
                Log("Event AutoUpdateRadioOff_OnChecked triggered");
                Persistant.LauncherUpdateChecks = false;
            }
        }

        private async void ForceCheckUpdateButton_OnClicked(object sender, RoutedEventArgs e)
        {
            Log("Event ForceCheckUpdateButton_OnClicked triggered");
            await CheckForUpdates(ForceCheckUpdateButton);
            // The apply button is enabled only after a manual check ends, whatever its outcome.
            ForceApplyUpdateButton.IsEnabled = true;
        }

        private void Log(string input)
        {
            try
            {
                // Copies the current text into a StringBuilder, adds one line with the local time
                // in parentheses before the message, and scrolls to the end.
                System.Text.StringBuilder log = new System.Text.StringBuilder(LogTextBlock.Text);

                var date = $"({DateTime.Now})";

                var line = $"{date} {input}";
                log.AppendLine(line);

                LogTextBlock.Text = log.ToString();
                LogScrollViewer.ScrollToEnd();
            }

            catch (Exception e)
            {
                // A failure here is shown modally instead of logged, since logging it would call
                // Log again.
                ErrorWindow errorWindow = new ErrorWindow(e);
                errorWindow.ShowDialog();
            }
        }

        private void LogTextBlock_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The full log is copied before the confirmation line is added, so the copied text
            // does not contain that line.
            Clipboard.SetText(LogTextBlock.Text);
            Log("Log copied to clipboard!");
        }

        private async void ForceApplyUpdateButton_OnClicked(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled while updates are applied; only the check button is
            // enabled again, so applying once more needs a new check.
            ForceApplyUpdateButton.IsEnabled = false;
            ForceCheckUpdateButton.IsEnabled = false;
            await ForceApplyUpdates();
            ForceCheckUpdateButton.IsEnabled = true;
        }
    }
}
