/*
 * Runs the launcher's main window. On load it adds any versions the web service reports that the
 * SQLite table lacks, fills the drop-down from that table, and checks whether the selected version
 * has executables on disk. The result, kept in SelectedVersionIsInstalled, decides what the launch
 * button does: start the game (after a card sync for card-compatible versions), or download or
 * install it through APIHandler and then re-check every version. DisableVersionCheck turns the
 * disk check off while the drop-down is refilled, because clearing and adding items raises
 * SelectionChanged. Other handlers open the card manager, redeem, settings and update windows,
 * open the executables folder, drag the window and exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Data.DbModels;
using Squirrel;
using VivaLauncher.API;
using VivaLauncher.API.CardManager;
using VivaLauncher.API.Components;
using VivaLauncher.Configuration;

namespace VivaLauncher
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// A new window is made on each redeem click, and its OnCodeRedeemed event hands the
        /// redeemed version and code to API.
        /// </summary>
        private RedeemWindow _redeemWindow;
        /// <summary>
        /// Built in the constructor with this window and shared by the refresh, redeem and install
        /// paths.
        /// </summary>
        private APIHandler API;
        /// <summary>
        /// True only while RefreshSelectionBoxVersions rebuilds the drop-down. While it is set,
        /// CheckSelectedVersion returns NotInstalled without touching the database or the controls.
        /// </summary>
        private bool DisableVersionCheck;
        private Process GameProcess;

        /// <summary>
        /// Root folder under the user's roaming application data. The constructor creates it and
        /// its Resources subfolder before it looks for the settings file.
        /// </summary>
        private string _appdataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\";

        public string AppdataDir
        {
            get { return _appdataDir; }
            set { _appdataDir = value; }
        }

        /// <summary>
        /// Launcher settings, read from Persistent.json when that file exists and otherwise built
        /// from defaults that put the game folder under the same AppData root.
        /// </summary>
        private Configuration.PersistentData Persistent { get; set; }

        /// <summary>
        /// Status of the current drop-down item. CheckSelectedVersion writes it and
        /// LaunchButton_OnClick reads it to choose between launching and installing.
        /// </summary>
        private VersionStatusType SelectedVersionIsInstalled { get; set; }

        private bool SelectedVersionHotfixAvailable { get; set; }

        private bool Startup { get; set; }

        public MainWindow()
        {
            Startup = true;
            API = new APIHandler(this);

            if (!Directory.Exists(AppdataDir))
            {
                Directory.CreateDirectory(AppdataDir);
            }

            if (!Directory.Exists(AppdataDir + "\\Resources"))
            {
                Directory.CreateDirectory(AppdataDir + "\\Resources");
            }

            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Resources\\Persistent.json"))
            {
                Persistent = new Configuration.PersistentData(true, true, true, true, "", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Game", "api");
            }
            else
            {
                Persistent = Configuration.PersistentData.ReadFromFile();
            }

            // If InitializeComponent throws, the exception is shown in an ErrorWindow and
            // construction still finishes.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                new ErrorWindow(ex).ShowDialog();
            }
        }

        /// <summary>
        /// The drop-down must be filled before the check, because CheckSelectedVersion reads
        /// SelectedItem and fails when nothing is selected.
        /// </summary>
        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            await RefreshSelectionBoxVersions();
            CheckSelectedVersion();
        }

        /// <summary>
        /// Only versions whose VersionName is not yet in the table are inserted, as Release, not
        /// installed and with no code. Rows that already exist keep their stored fields even if the
        /// service now reports other values. When the service returns null the merge is skipped,
        /// but the list is still rebuilt from the rows already stored.
        /// </summary>
        public async Task RefreshSelectionBoxVersions()
        {
            // Set before Clear because removing the selected item raises SelectionChanged, and the
            // check must not run while there is no valid selection.
            DisableVersionCheck = true;
            VersionDropDown.Items.Clear();

            using (VivaDbContext context = new VivaDbContext())
            {
                APIVersion[] apiReturn = API.GetGameUpdates();
                if (apiReturn != null)
                {
                    for (int i = 0; i < apiReturn.Length; i++)
                    {
                        GameVersionModel version = await context.AvailableGameVersions.FindAsync(apiReturn[i].VersionName);
                        if (version == null)
                        {
                            version = new GameVersionModel();
                            version.Code = null;
                            version.DirectDownloadUri = apiReturn[i].DirectDownloadUri;
                            version.VersionName = apiReturn[i].VersionName;
                            version.VersionLadder = apiReturn[i].VersionLadder;
                            version.HotfixLadder = apiReturn[i].HotfixLadder;
                            version.IsInstalled = false;
                            version.Type = GameVersionModel.GameVersionType.Release;
                            await context.AvailableGameVersions.AddAsync(version);
                        }
                    }
                }

                await context.SaveChangesAsync();

                IEnumerable<GameVersionModel> versions = context.AvailableGameVersions;
                // Sorted ascending by Type, VersionLadder and HotfixLadder, then reversed, so the
                // highest Type value comes first and the newest ladder leads within it. For
                // example, ladders (1,0), (2,0), (2,1) of one type list as (2,1), (2,0), (1,0),
                // and index 0 is that newest entry.
                IEnumerable<GameVersionModel> sortedVersions = versions.OrderBy(x => x.Type).ThenBy(x => x.VersionLadder).ThenBy(x => x.HotfixLadder);

                // A stored beta whose code the service no longer accepts is deleted when the saved
                // RemoveDepreciatedBetas setting is on, and otherwise stays in the table but is left
                // out of the drop-down. Release rows are not checked.
                foreach (GameVersionModel version in sortedVersions.Reverse())
                {
                    if (version.Type == GameVersionModel.GameVersionType.Beta && !await API.CheckForVersionRemovalsAsync(version.Code))
                    {
                        if (Configuration.PersistentData.ReadFromFile().RemoveDepreciatedBetas)
                        {
                            context.AvailableGameVersions.Remove(version);
                        }

                        continue;
                    }

                    VersionDropDown.Items.Add(version);
                }

                await context.SaveChangesAsync();

                VersionDropDown.SelectedIndex = 0;
            }

            VersionDropDown.SelectedIndex = 0;
            // Selection events raised during the refill were ignored, so the caller must call
            // CheckSelectedVersion afterwards, as Window_OnLoaded does.
            DisableVersionCheck = false;
        }

        private async void _redeemWindow_OnCodeRedeemed(object sender, RedeemedEventArgs e)
        {
            await API.AddRedeemedBeta(e.ApiVersion, e.Code, this);
            CheckSelectedVersion();
        }

        /// <summary>
        /// Find succeeds only if the item's ToString() gives its VersionName, the key set in
        /// VivaDbContext. The context is disposed when this method ends, so the card window keeps a
        /// detached entity.
        /// </summary>
        private async void CardManagerButton_OnClick(object sender, RoutedEventArgs e)
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                CardManager window = new CardManager();
                string versionName = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
                GameVersionModel version = await context.AvailableGameVersions.FindAsync(versionName);
                window.SetCurrentVersion(version);
                window.Show();
            }
        }

        /// <summary>
        /// Refreshes IsInstalled for every stored version. A version counts as installed when its
        /// folder under the executables directory holds a file matching "*.exe*", and only then is
        /// LocalExePath set to that folder. A missing or empty folder marks it not installed and
        /// leaves LocalExePath unchanged.
        /// </summary>
        private void CheckOtherVersions()
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                foreach (GameVersionModel version in context.AvailableGameVersions)
                {
                    try
                    {
                        if (Directory.GetFiles(DirInfo.ExecutablesDir.Value + "\\" + version.VersionName, "*.exe*").Length == 0)
                        {
                            version.IsInstalled = false;
                        }
                        else
                        {
                            version.IsInstalled = true;
                            version.LocalExePath = DirInfo.ExecutablesDir.Value + "\\" + version.VersionName;
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        version.IsInstalled = false;
                    }
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Applies the same disk test to the selected item only, and also sets the launch button
        /// text and the enabled state of OpenDirButton and CardManagerButton. It never sets
        /// LocalExePath, so Play depends on the path CheckOtherVersions stored. It returns only
        /// Installed or NotInstalled.
        /// </summary>
        private VersionStatusType CheckSelectedVersion()
        {
            if (DisableVersionCheck)
            {
                return VersionStatusType.NotInstalled;
            }

            using (VivaDbContext context = new VivaDbContext())
            {
                // Throws when nothing is selected or the name is not in the table, which is why it
                // must run only after the drop-down is filled.
                GameVersionModel version = context.AvailableGameVersions.Find(VersionDropDown.SelectedItem.ToString());
                CardManagerButton.IsEnabled = version.IsCardCompatible;

                int exeCount;
                try
                {
                    exeCount = Directory.GetFiles(DirInfo.ExecutablesDir.Value + "\\" + version.VersionName, "*.exe*").Length;
                }
                catch (DirectoryNotFoundException)
                {
                    SelectedVersionIsInstalled = VersionStatusType.NotInstalled;
                    LaunchButton.Content = "Download";
                    OpenDirButton.IsEnabled = false;
                    version.IsInstalled = false;
                    context.SaveChanges();
                    return VersionStatusType.NotInstalled;
                }

                if (exeCount == 0)
                {
                    SelectedVersionIsInstalled = VersionStatusType.NotInstalled;
                    LaunchButton.Content = "Download";
                    OpenDirButton.IsEnabled = false;
                    version.IsInstalled = false;
                    context.SaveChanges();
                    return VersionStatusType.NotInstalled;
                }

                SelectedVersionIsInstalled = VersionStatusType.Installed;
                LaunchButton.Content = "Play";
                OpenDirButton.IsEnabled = true;
                version.IsInstalled = true;
                context.SaveChanges();
                return VersionStatusType.Installed;
            }
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Environment.Exit ends the whole process, other open launcher windows included,
            // rather than closing only this window.
            Environment.Exit(0);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Acts on the status from the last check, not on a fresh look at the disk.
        /// </summary>
        private async void LaunchButton_OnClick(object sender, RoutedEventArgs e)
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                GameVersionModel model = context.AvailableGameVersions.Find(VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString());

                switch (SelectedVersionIsInstalled)
                {
                    case VersionStatusType.Installed:
                        GameProcess = new Process();
                        GameProcess.StartInfo.WorkingDirectory = model.LocalExePath;
                        // Takes the first .exe in LocalExePath whose name, with the folder path
                        // removed and lowercased, contains "viva". For example, "VivaGame.exe"
                        // becomes "\vivagame.exe" and matches, while "Setup.exe" does not. If
                        // nothing matches, FileName is null and Start throws into the catch below.
                        GameProcess.StartInfo.FileName = Directory.GetFiles(model.LocalExePath, "*.exe")
                            .Where(x => x.Replace(model.LocalExePath, "").ToLower().Contains("viva"))
                            .FirstOrDefault();
                        try
                        {
                            // Cards are synced for this version before the process starts. The
                            // one-second delay keeps the sync window on screen before the sync
                            // begins.
                            if (model.IsCardCompatible)
                            {
                                CardSyncWindow cardSyncWindow = new CardSyncWindow();
                                cardSyncWindow.Show();
                                await Task.Delay(1000);
                                await cardSyncWindow.SyncCards(model.VersionName);
                                cardSyncWindow.Close();
                            }

                            GameProcess.Start();
                        }
                        catch (Exception ex)
                        {
                            ErrorWindow errorWindow = new ErrorWindow(ex);
                            errorWindow.ShowDialog();
                        }
                        break;

                    // Beta versions download with their stored redeem code, and other versions
                    // install through the service, which reports into the progress bar and label.
                    // After the await, both checks re-read the disk, so the button changes to Play
                    // and LocalExePath is stored for launching.
                    case VersionStatusType.NotInstalled:
                        LaunchButton.IsEnabled = !LaunchButton.IsEnabled;
                        MainProgressBar.Visibility = Visibility.Visible;

                        if (model.Type == GameVersionModel.GameVersionType.Beta)
                        {
                            await API.DownloadRedeemedBetaAsync(model, model.Code, this);
                        }
                        else
                        {
                            await API.InstallGameVersionAsync(model, MainProgressBar, MainProgressBarLabel);
                        }

                        MainProgressBar.Visibility = Visibility.Visible;
                        CheckSelectedVersion();
                        CheckOtherVersions();
                        LaunchButton.IsEnabled = true;
                        MainProgressBar.Visibility = Visibility.Hidden;
                        MainProgressBarLabel.Visibility = Visibility.Hidden;
                        break;

                    case VersionStatusType.HotfixAvailable:
                        break;
                }
            }
        }

        private void OpenDirButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the root executables folder in the shell, not the selected version's
            // subfolder. Failures appear in a non-modal ErrorWindow.
            string executablesDir = DirInfo.ExecutablesDir.Value;
            try
            {
                Process.Start(new ProcessStartInfo(executablesDir) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorWindow errorWindow = new ErrorWindow(ex);
                errorWindow.Show();
            }
        }

        private void RedeemButton_OnClick(object sender, RoutedEventArgs e)
        {
            _redeemWindow = new RedeemWindow();
            _redeemWindow.SetAPI(API);
            // Each click makes a fresh window and a fresh subscription, so every redeem window
            // reports to the same handler.
            _redeemWindow.OnCodeRedeemed += _redeemWindow_OnCodeRedeemed;
            _redeemWindow.Show();
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// Asks the Squirrel update feed for pending releases. If the user declines, nothing
        /// changes. UpdateApp downloads and applies the releases, which take effect only after a
        /// restart. Any failure, including an unreachable feed, goes to an ErrorWindow.
        /// </summary>
        [Obsolete("Updates should be handled through the Update Manager window", false)]
        private async void UpdateButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            using (UpdateManager mgr = new UpdateManager(ServerAddress.Resolve("https://launcher-updates.example/Launcher/Updates/")))
            {
                try
                {
                    UpdateInfo updateInfo = await mgr.CheckForUpdate(false, null, UpdaterIntention.Update);
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        if (MessageBox.Show("A launcher update is avaliable. Update launcher now?", "Launcher Update", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        await mgr.UpdateApp();
                        MessageBox.Show("Update Completed. Restart launcher to apply the update.");
                        return;
                    }

                    MessageBox.Show("The launcher is up to date!", "Launcher Update", MessageBoxButton.OK);
                }
                catch (Exception ex)
                {
                    ErrorWindow errorWindow = new ErrorWindow(ex);
                    errorWindow.Show();
                }
            }
        }

        /// <summary>
        /// Runs on every selection change, including those during a refill. In that case the check
        /// is skipped and the button reads Download until Window_OnLoaded runs the real check.
        /// </summary>
        private void VersionDropDown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedVersionIsInstalled = CheckSelectedVersion();

            if (SelectedVersionIsInstalled == VersionStatusType.Installed)
            {
                LaunchButton.Content = "Play";
            }

            if (SelectedVersionIsInstalled == VersionStatusType.HotfixAvailable)
            {
                LaunchButton.Content = "Update";
            }

            if (SelectedVersionIsInstalled == VersionStatusType.NotInstalled)
            {
                LaunchButton.Content = "Download";
            }
        }

        private void Window_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button press that no control handles starts dragging the window.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void VersionDropDown_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selects index 0, which after sorting is the newest version.
            VersionDropDown.SelectedIndex = 0;
        }

        private delegate void SetTextCallback(string text);

        private enum VersionStatusType
        {
            Installed = 0,
            HotfixAvailable = 1,
            NotInstalled = 2
        }
    }
}
