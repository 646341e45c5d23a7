/*
 * Backs a window for checking and applying launcher updates by hand. On load it shows the running
 * assembly version, sets the auto-update radio buttons from the settings and starts a background
 * check that fills in the latest version. The check button logs each release found and then
 * enables the apply button, which fetches, downloads and applies releases through Squirrel. Every
 * step is written through Log into a timestamped text block, and a click on that block copies it
 * to the clipboard. The WindowStartup flag keeps the radio button handlers from changing settings
 * while Window_OnLoaded sets the buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Squirrel;
using VivaLauncher.Configuration;

namespace VivaLauncher
{
    /// <summary>
    /// Interaction logic for UpdateManagerWindow.xaml
    /// </summary>
    public partial class UpdateManagerWindow : Window
    {
        // The persistent data file
        private Configuration.PersistentData Persistant;

        bool AutoUpdate { get; set; }

        // Is it the window startup? (To set up some options without infinitely looping settings from setting it)
        private bool WindowStartup {get;set; }

        /// <summary>
        /// The settings are read from the file at DirInfo.PersistentDir; when the file is absent, a
        /// new object with only GameUpdateChecks set is written there, indented, before the
        /// controls are built.
        /// </summary>
        public UpdateManagerWindow()
        {
            // Read in necessary information, start with the persistent data file
            if (File.Exists(DirInfo.PersistentDir.Value))
            {
                Persistant = JsonConvert.DeserializeObject<Configuration.PersistentData>(File.ReadAllText(DirInfo.PersistentDir.Value));
            }
            else
            {
                Persistant = new Configuration.PersistentData();
                Persistant.GameUpdateChecks = true;
                File.WriteAllText(DirInfo.PersistentDir.Value, JsonConvert.SerializeObject(Persistant, Formatting.Indented));
            }

            InitializeComponent();
        }

        /// <summary>
        /// Runs the full fetch, download and apply sequence without going through the buttons.
        /// </summary>
        public async Task ExecuteAutomaticUpdateAsync()
        {
            await ForceApplyUpdates();
        }

        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowStartup = true;
            Log("Begin update manager log");
            Log("Event Window_OnLoaded triggered");
            Title = "Update Manager v0.0.1a";
            TopLabel.Content = "Manage the updating of the launcher here, as well as a few additional update related settings.";
            CurrentVersionLabel.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            LatestVersionLabel.Content = "Checking...";

            // Apply settings. Most of the time the UI radio buttons will be off from default
            if (Persistant.LauncherUpdateChecks)
            {
                AutoUpdateRadioOn.IsChecked = true;
                AutoUpdateRadioOff.IsChecked = false;
            }
            else
            {
                AutoUpdateRadioOff.IsChecked = true;
            }

            // Check for updates
            _ = CheckForUpdates();
            // The Checked handlers raised by setting IsChecked above have already run with the
            // flag set, so it can be cleared now; the update check started above keeps running
            // after this handler returns.
            WindowStartup = false;
        }

        /// <summary>
        /// Fills only the latest-version label: the first release to apply if any exist, otherwise
        /// the running assembly version. Errors are logged and shown in a non-modal window.
        /// </summary>
        private async Task CheckForUpdates()
        {
            Log("Checking for update...");

            using (var manager =
                new UpdateManager(ServerAddress.Resolve(@"https://launcher.example/Launcher/Updates/")))
            {
                try
                {
                    var updates = await manager.CheckForUpdate();
                    if (updates.ReleasesToApply.Any())
                    {
                        LatestVersionLabel.Content = updates.ReleasesToApply.First().Version.ToString();
                    }
                    else LatestVersionLabel.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (Exception exception)
                {
                    Log("An error occurred while checking for updates");
                    ErrorWindow errorWindow = new ErrorWindow(exception);
                    errorWindow.Show();
                }

            }

            Log("Update check complete");
        }

        // Check for updates, but use a reference to disable the button when in use
        private async Task CheckForUpdates(Button button)
        {
            Log("Checking for update...");
            // The button is enabled again after the using block even when the check fails, because
            // the exception is caught inside.
            button.IsEnabled = false;
            using (var manager =
                new UpdateManager(ServerAddress.Resolve(@"https://launcher.example/Launcher/Updates/")))
            {
                try
                {
                    var updateInfo = await manager.CheckForUpdate();
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        foreach (var item in updateInfo.ReleasesToApply)
                        {
                            Log("Found update " + item.EntryAsString);
                        }
                    }
                    else
                    {
                        Log("No updates detected. Assembly up to date");
                    }
                }
                catch (Exception exception)
                {
                    Log("An error occurred while checking for updates");
                    ErrorWindow errorWindow = new ErrorWindow(exception);
                    errorWindow.Show();
                }
            }
            button.IsEnabled = true;
        }

        /// <summary>
        /// Uses one UpdateManager for the whole sequence: check, log each release and the count,
        /// download, then apply. When no releases are found, nothing is logged after the first
        /// line.
        /// </summary>
        private async Task ForceApplyUpdates()
        {
            Log("Fetching updates...");
            using (var manager =
                new UpdateManager(ServerAddress.Resolve(@"https://launcher.example/Launcher/Updates/")))
            {
                try
                {
                    var updateInfo = await manager.CheckForUpdate();
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        foreach (var item in updateInfo.ReleasesToApply)
                        {
                            Log("fetched update " + item.EntryAsString);
                        }
                        Log("Done!");
                        Log($"Fetched {updateInfo.ReleasesToApply.Count} updates");
                        Log("Downloading updates...");
                        await manager.DownloadReleases(updateInfo.ReleasesToApply);
                        Log("Done!");
                        Log("Applying updates. The launcher may restart or prompt for a manual restart");
                        await manager.ApplyReleases(updateInfo);
                        Log("Done! Restart the launcher!");
                    }
                }
                catch (Exception exception)
                {
                    Log("An error occurred while checking for updates");
                    ErrorWindow errorWindow = new ErrorWindow(exception);
                    errorWindow.Show();
                }
            }
        }

        /// <summary>
        /// Sets LauncherUpdateChecks on the in-memory settings object, unless the window is still
        /// starting up.
        /// </summary>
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
            // The apply button becomes available only after a check has run, whatever its outcome.
            ForceApplyUpdateButton.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds the whole text from the current contents plus one line prefixed with the local
        /// time, then scrolls to the end; a failure opens a modal error window instead of throwing.
        /// </summary>
        private void Log(string input)
        {
            try
            {
                StringBuilder s = new StringBuilder(LogTextBlock.Text);
                string inputParsed = $"({DateTime.Now}) {input}";
                s.AppendLine(inputParsed);
                LogTextBlock.Text = s.ToString();
                LogScrollViewer.ScrollToEnd();
            }
            catch (Exception ex)
            {
                ErrorWindow errorWindow = new ErrorWindow(ex);
                errorWindow.ShowDialog();
            }
        }

        /// <summary>
        /// All of the log text is copied; the confirmation line is appended after copying, so it is
        /// not in the clipboard.
        /// </summary>
        private void LogTextBlock_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Clipboard.SetText(LogTextBlock.Text);
            Log("Log copied to clipboard!");
        }

        /// <summary>
        /// Both buttons are disabled while applying, but only the check button is enabled again, so
        /// applying once more needs a new check first.
        /// </summary>
        private async void ForceApplyUpdateButton_OnClicked(object sender, RoutedEventArgs e)
        {
            ForceApplyUpdateButton.IsEnabled = false;
            ForceCheckUpdateButton.IsEnabled = false;
            await ForceApplyUpdates();
            ForceCheckUpdateButton.IsEnabled = true;
        }
    }
}
