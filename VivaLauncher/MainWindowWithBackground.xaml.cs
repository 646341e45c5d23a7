/*
 * Main launcher window: it prepares the application-data folders, loads persisted settings,
 * optionally runs a launcher update, and fills the version drop-down. Online game versions plus
 * stored betas are used when the server answers; otherwise the list comes from the
 * installed-versions file. Each selection is classified as installed, hotfix-available or not
 * installed, and that status sets the launch button's label and decides whether a click starts the
 * game (after a card sync), checks for a hotfix, or downloads. AvailableGameVersions and
 * SelectedVersionIsInstalled are shared by the handlers. DisableVersionCheck holds off
 * classification while the drop-down is being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Squirrel;
using VivaLauncher.API;
using VivaLauncher.API.CardManager;
using VivaLauncher.API.Components;

namespace VivaLauncher
{
    public partial class MainWindowWithBackground : Window
    {
        
        /// <summary>
        /// Replaced on every redeem click, and each new window gets its own OnCodeRedeemed
        /// subscription.
        /// </summary>
        RedeemWindow? _redeemWindow;
        APIHandler API;
        
        /// <summary>
        /// Filled only when the server returns versions, so it stays null offline; the card manager
        /// guards with ?. but CheckOtherVersions and the download branch of the launch handler
        /// index it directly.
        /// </summary>
        AvailableGameVersion[] AvailableGameVersions;
        /// <summary>
        /// While true, CheckSelectedVersion returns NotInstalled without reading files or touching
        /// buttons, so the SelectionChanged events raised during a refill do no work.
        /// </summary>
        bool DisableVersionCheck = false;

        //Process 
        Process GameProcess;

        /// <summary>
        /// Ends in a separator so folder names can be appended directly.
        /// </summary>
        readonly string AppdataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\";

        //JsonStorage
        PersistentData Persistent;

        /// <summary>
        /// Status of the selected version, used to pick both the launch button label and what a
        /// click on it does.
        /// </summary>
        enum VersionStatusType
        {
            Installed,
            HotfixAvailable,
            NotInstalled
        }

        /// <summary>
        /// Cached result of the last CheckSelectedVersion; LaunchButton_OnClick branches on this
        /// value rather than rechecking.
        /// </summary>
        VersionStatusType SelectedVersionIsInstalled;
        bool SelectedVersionHotfixAvailable = false;

        /// <summary>
        /// True from construction until the load handler finishes.
        /// </summary>
        bool Startup = false;
        /// <summary>
        /// Runs before any control exists, so it only prepares folders and settings; the version
        /// list is filled later in Window_OnLoaded.
        /// </summary>
        public MainWindowWithBackground()
        {
            Startup = true;
            API = new APIHandler(this);
            //Load Directories
            if (!Directory.Exists(AppdataDir))
            {
                // CreateDirectory also builds any missing parent folders.
                Directory.CreateDirectory(AppdataDir);
            }
            if (!Directory.Exists(AppdataDir + @"\Resources"))
            {
                Directory.CreateDirectory(AppdataDir + @"\Resources");
            }

            //Load persistant data
            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                             @"\VivaLauncher\Resources\Persistent.json"))
            {
                // Without a saved file, defaults are built in memory with the game folder under
                // application data; nothing is written to disk here.
                Persistent = new PersistentData(true, true, true, true, "",
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Game");
            }
            else
            {
                Persistent = PersistentData.ReadFromFile();
            }

            // A failure while building the XAML is shown modally and then construction continues.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                new ErrorWindow(e).ShowDialog();
            }

        }

        /// <summary>
        /// Load sequence: an optional awaited launcher update runs first, then the drop-down is
        /// filled from online data or from the installed-versions file.
        /// </summary>
        async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            VersionDropDown.Items.Clear();
            MainProgressBar.Visibility = Visibility.Hidden;
            
            //Check launcher updates
            if (Persistent.LauncherUpdateChecks)
            {
                UpdateManagerWindow m = new UpdateManagerWindow();
                await m.ExecuteAutomaticUpdateAsync();
            }

            //Check game updates
            if (Persistent.GameUpdateChecks)
            {
                List<AvailableGameVersion> availableVersions = new List<AvailableGameVersion>();
                // A null result is treated as the server being unreachable, and the list falls
                // back to what is recorded as installed.
                var gameUpdates = API.CheckForGameUpdates();
                if (gameUpdates is null)
                {
                    // A missing installed-versions file gives an empty list, which leads to the
                    // "No versions" text.
                    List<InstalledGameVersion> installed = File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Resources\InstalledVersions.json") ? JsonConvert.DeserializeObject<List<InstalledGameVersion>>(File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Resources\InstalledVersions.json")) : new List<InstalledGameVersion>();
                    if (installed.Count() == 0)
                    {
                        VersionDropDown.Text = "No versions";
                    }
                    foreach (var version in installed)
                    {
                        VersionDropDown.Items.Add(version);
                    }
                    // Selecting the first item raises SelectionChanged, which classifies that
                    // version and sets the launch button label.
                    VersionDropDown.SelectedIndex = 0;
                }
                else
                {
                    for (int i = 0; i < gameUpdates.Length; i++)
                    {
                        availableVersions.Add(new AvailableGameVersion(gameUpdates[i]));
                    }

                    // Each stored beta is kept only if the removal check returns true. Otherwise,
                    // when the setting allows, it is dropped from a separate copy so the loop over
                    // the original list is not disturbed, and the file is rewritten with what
                    // remains.
                    if (File.Exists(DirInfo.AvailableBetaDir.Value))
                    {
                        var betas = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(
                            File.ReadAllText(DirInfo.AvailableBetaDir.Value));
                        List<AvailableGameVersion> newBetaList = new List<AvailableGameVersion>(betas);
                        foreach (var beta in betas)
                        {
                            if (await API.CheckForVersionRemovalsAsync(beta.Code) == true)
                            {
                                availableVersions.Add(beta);
                            }
                            else
                            {
                                if (Persistent.RemoveDepreciatedBetas)
                                {
                                    newBetaList.Remove(beta);
                                    File.WriteAllText(DirInfo.AvailableBetaDir.Value,
                                        JsonConvert.SerializeObject(newBetaList, Formatting.Indented));
                                }
                            }
                        }
                    }

                    // Betas are appended after the online versions and then the whole list is
                    // reversed. For example, online [A, B] and beta [C] become [A, B, C] and then
                    // [C, B, A], so betas and the last server entries come first.
                    availableVersions.Reverse();

                    foreach (var version in availableVersions)
                    {
                        VersionDropDown.Items.Add(version);
                    }
                    // Kept in the same order as the drop-down items, so names can be looked up in
                    // it later.
                    AvailableGameVersions = availableVersions.ToArray();
                    VersionDropDown.SelectedIndex = 0;
                }
            }
            else
            {
                if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                 @"\VivaLauncher\Resources\InstalledVersions.json"))
                {
                    VersionDropDown.Text = "No versions";
                }
                else
                {
                    List<InstalledGameVersion> installed = JsonConvert.DeserializeObject<List<InstalledGameVersion>>(File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Resources\InstalledVersions.json"));
                    if (installed.Count() == 0)
                    {
                        VersionDropDown.Text = "No versions";
                    }
                    foreach (var version in installed)
                    {
                        VersionDropDown.Items.Add(version);
                    }
                    VersionDropDown.SelectedIndex = 0;
                }
            }
            Startup = false;
        }

        /// <summary>
        /// Rebuilds the drop-down with stored betas first and then the online versions, reversed.
        /// Only the online versions are stored in AvailableGameVersions, so the array is empty when
        /// the server does not answer. Classification is switched off during the refill and run
        /// once at the end.
        /// </summary>
        public async void RefreshSelectionBoxVersions()
        {
            DisableVersionCheck = true;
            VersionDropDown.Items.Clear();
            var gameUpdates = API.CheckForGameUpdates();
            List<AvailableGameVersion> availableVersions = new List<AvailableGameVersion>();
            //Get newuser installations for beta first
            if (File.Exists(DirInfo.AvailableBetaDir.Value))
            {
                // These betas go only into the drop-down and not into availableVersions.
                var beta = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(File.ReadAllText(DirInfo.AvailableBetaDir.Value));
                foreach (var version in beta)
                {
                    VersionDropDown.Items.Add(version);
                }
            }

            //Get normal installations next
            if (gameUpdates is null)
            {
                List<InstalledGameVersion> installed = File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Resources\InstalledVersions.json") ? JsonConvert.DeserializeObject<List<InstalledGameVersion>>(File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Resources\InstalledVersions.json")) : new List<InstalledGameVersion>();
                if (installed.Count() == 0)
                {
                    VersionDropDown.Text = "No versions";
                }
                foreach (var version in installed)
                {
                    VersionDropDown.Items.Add(version);
                }
                // The SelectionChanged raised here meets DisableVersionCheck set to true, so it
                // yields NotInstalled until the explicit call below.
                VersionDropDown.SelectedIndex = 0;
            }
            else
            {
                for (int i = 0; i < gameUpdates.Length; i++)
                {
                    availableVersions.Add(new AvailableGameVersion(gameUpdates[i]));
                }

                availableVersions.Reverse();

                foreach (var version in availableVersions)
                {
                    VersionDropDown.Items.Add(version);
                }
            }

            AvailableGameVersions = availableVersions.ToArray();
            VersionDropDown.SelectedIndex = 0;
            // Classification is re-enabled before the manual call so that the call actually
            // inspects the selected version.
            DisableVersionCheck = false;
            // The handler ignores its event arguments, so passing null is enough; the guard skips
            // the call when the list is empty.
            if (VersionDropDown.SelectedItem != null)
                VersionDropDown_OnSelectionChanged(VersionDropDown, null);
        }

        /// <summary>
        /// After the API records the redeemed beta, the new version is placed at the front of the
        /// array with reverse, add, reverse. For example, [B, A] becomes [A, B], then [A, B, N],
        /// then [N, B, A]. The drop-down itself is not changed here.
        /// </summary>
        private async void _redeemWindow_OnCodeRedeemed(object sender, RedeemedEventArgs e)
        {
            await API.AddRedeemedBeta(e.ApiVersion, e.Code, this);



            List<AvailableGameVersion> availableVersions = new List<AvailableGameVersion>(AvailableGameVersions);
            availableVersions.Reverse();
            availableVersions.Add(new AvailableGameVersion(e.ApiVersion,e.Code));
            availableVersions.Reverse();
            AvailableGameVersions = availableVersions.ToArray();
        }

        /// <summary>
        /// Finds the selected drop-down text among the known versions by VersionName; with no match
        /// or no array, it returns without showing the already-created window.
        /// </summary>
        async void CardManagerButton_OnClick(object sender, RoutedEventArgs e)
        {
            CardManagerWindow cardManager = new CardManagerWindow();
            string selectedVersion = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
            var game = AvailableGameVersions?.Where(item => item.VersionName == selectedVersion).FirstOrDefault();
            if (game == null)
                return;
            cardManager.SetCurrentVersion(game);
            cardManager.Show();
        }

        /// <summary>
        /// Sets IsInstalled on every known version according to whether its executable exists,
        /// keeping the order, and writes the whole array to the available-versions file.
        /// </summary>
        void CheckOtherVersions()
        {
            List<AvailableGameVersion> availableGameVersions = new List<AvailableGameVersion>();

            for (int i = 0; i < AvailableGameVersions.Length; i++)
            {
                if (File.Exists(DirInfo.ExecutablesDir.Value + "\\" +
                                AvailableGameVersions[i].VersionName + "\\vivaproject.exe"))
                {
                    AvailableGameVersions[i].IsInstalled = true;
                    availableGameVersions.Add(AvailableGameVersions[i]);
                }
                else
                {
                    AvailableGameVersions[i].IsInstalled = false;
                    availableGameVersions.Add(AvailableGameVersions[i]);
                }
            }

            File.WriteAllText(DirInfo.AvailableVersionsDir.Value,
                JsonConvert.SerializeObject(availableGameVersions.ToArray(), Formatting.Indented));
            AvailableGameVersions = availableGameVersions.ToArray();
        }

        /// <summary>
        /// The executable check comes first, so an installed beta is never queried for hotfixes;
        /// only an uninstalled version waits synchronously on the hotfix query.
        /// </summary>
        VersionStatusType CheckSelectedVersion()
        {
            if (DisableVersionCheck)
            {
                return VersionStatusType.NotInstalled;
            }

            List<AvailableGameVersion> betaVersions;
            if (File.Exists(DirInfo.AvailableBetaDir.Value))
            {
                betaVersions = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(
                    File.ReadAllText(DirInfo.AvailableBetaDir.Value));
            }
            else
            {
                betaVersions = new List<AvailableGameVersion>();
            }
            // Lazy query holding the stored beta whose name matches the selection, or nothing for
            // non-beta versions; it is passed to the hotfix check as is.
            var game = betaVersions.Where(item => item.VersionName == VersionDropDown.SelectedItem.ToString());

            //Check if game is installed
            if (File.Exists(DirInfo.ExecutablesDir.Value + "\\" +
                            VersionDropDown.SelectedItem.ToString() + "\\vivaproject.exe"))
            {


                SelectedVersionIsInstalled = VersionStatusType.Installed;
                LaunchButton.Content = "Play";
                OpenDirButton.IsEnabled = true;
                return VersionStatusType.Installed;
            }
            else if(API.CheckForNewBetaHotfixAsync(game).Result.Item1 is true)
            {
                // The button label is not set on this path; VersionDropDown_OnSelectionChanged
                // sets it to "Update".
                SelectedVersionIsInstalled = VersionStatusType.HotfixAvailable;
                SelectedVersionHotfixAvailable = true;
                OpenDirButton.IsEnabled = false;
                return VersionStatusType.HotfixAvailable;
            }
            else
            {
                SelectedVersionIsInstalled = VersionStatusType.NotInstalled;
                LaunchButton.Content = "Download";
                OpenDirButton.IsEnabled = false;
                return VersionStatusType.NotInstalled;
            }
        }

        /// <summary>
        /// A mouse-down and a click on the close control both close the window.
        /// </summary>
        void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Acts on the cached status from the last selection, not on a fresh check.
        /// </summary>
        async void LaunchButton_OnClick(object sender, RoutedEventArgs e)
        {
            
            if (SelectedVersionIsInstalled == VersionStatusType.Installed)
            {
                //Launch the game
                string SelectedVersion = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
                // The working directory is the version's folder, so the executable is named
                // relative to it.
                GameProcess = new Process();
                GameProcess.StartInfo.WorkingDirectory = DirInfo.ExecutablesDir.Value + "\\" + SelectedVersion;
                GameProcess.StartInfo.FileName = "vivaproject.exe";
                try
                {
                    // The card sync must finish before the game starts; if it throws, the game is
                    // not started and the error is shown non-modally.
                    CardSyncWindow csw = new CardSyncWindow();
                    csw.Show();
                    await csw.SyncCards(SelectedVersion);
                    csw.Close();
                    GameProcess.Start();
                }
                catch (Exception exception)
                {
                    var sw = new ErrorWindow(exception);
                    sw.Show();
                }
            }
            else if (SelectedVersionIsInstalled == VersionStatusType.HotfixAvailable)
            {
                //Install the game or update
                var betaVersions = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(
                    File.ReadAllText(DirInfo.AvailableBetaDir.Value));
                // The hotfix path re-reads the beta file and repeats the hotfix query; its result
                // is not used here.
                var game = betaVersions.Where(item => item.VersionName == VersionDropDown.SelectedItem.ToString());
                await API.CheckForNewBetaHotfixAsync(game);
            }
            else//If is either is not installed or not up to date should download latest version
            {
                // The button was enabled for this click to happen, so the toggle disables it until
                // the download finishes.
                LaunchButton.IsEnabled = !LaunchButton.IsEnabled;
                MainProgressBar.Visibility = Visibility.Visible;
                // The selected name must match an entry in AvailableGameVersions, because First()
                // throws when the sequence is empty.
                var c = AvailableGameVersions.Where(item => item.VersionName == VersionDropDown.SelectedItem.ToString());
                // Entries typed "beta" are downloaded with their redeem code; all others install
                // through the path that updates the progress bar and its label.
                if (c.First().Type == "beta")
                {
                    await API.DownloadRedeemedBetaAsync(c.First(), c.First().Code, this);
                }
                else
                {
                    await API.InstallGameVersionAsync(c.First(),
                        MainProgressBar, MainProgressBarLabel);
                }

                // After downloading, the selection is rechecked (the label becomes "Play" once the
                // executable exists), the installed flags file is refreshed, and the progress
                // display is hidden.
                MainProgressBar.Visibility = Visibility.Visible;
                CheckSelectedVersion();
                CheckOtherVersions();
                LaunchButton.IsEnabled = true;
                MainProgressBar.Visibility = Visibility.Hidden;
                MainProgressBarLabel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Builds the folder path from application data rather than from DirInfo; the button is
        /// enabled only when the selected version is classified as installed.
        /// </summary>
        void OpenDirButton_OnClick(object sender, RoutedEventArgs e)
        {
            string SelectedVersion = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
            string Dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Game\\" + SelectedVersion;

            try
            {
                // Starting a directory path asks the shell to open it.
                Process.Start(Dir);
            }
            catch (Exception exception)
            {
                var error = new ErrorWindow(exception);
                error.Show();
            }
        }

        /// <summary>
        /// Each click creates a new redeem window that shares this window's API handler; redeemed
        /// codes come back through _redeemWindow_OnCodeRedeemed.
        /// </summary>
        void RedeemButton_OnClick(object sender, RoutedEventArgs e)
        {

            _redeemWindow = new RedeemWindow();
            _redeemWindow.SetAPI(API);
            _redeemWindow.OnCodeRedeemed += _redeemWindow_OnCodeRedeemed;


            _redeemWindow.Show();
        }

        void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Shown modally, so the launcher window is blocked until settings close.
            SettingsWindow sw = new SettingsWindow();
            
            sw.ShowDialog();
        }

        [Obsolete("Updates should be handled through the Update Manager window")]
        async void UpdateButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Squirrel update flow: CheckForUpdate fills ReleasesToApply, UpdateApp applies the
            // releases, and the new launcher runs after a restart. The using block disposes the
            // manager afterwards.
            using (var mgr = new UpdateManager(@"https://updates.example/Launcher/Updates/"))
            {
                // Check for updates
                try
                {
                    var newVersion = await mgr.CheckForUpdate();
                    if (newVersion.ReleasesToApply.Any())
                    {
                        if (MessageBox.Show("A launcher update is avaliable. Update launcher now?", "Launcher Update",
                                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            await mgr.UpdateApp();
                            MessageBox.Show("Update Completed. Restart launcher to apply the update.");
                        }
                    }
                    else
                    {
                        MessageBox.Show("The launcher is up to date!", "Launcher Update", MessageBoxButton.OK);
                    }
                }
                catch (Exception exception)
                {
                    var error = new ErrorWindow(exception);
                    error.Show();
                }
            }
        }

        /// <summary>
        /// Reclassifies on every selection change; "Update" is set only here, while the other
        /// labels repeat what CheckSelectedVersion already set.
        /// </summary>
        void VersionDropDown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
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

        void Window_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so other buttons are filtered
            // out.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

    }

}
