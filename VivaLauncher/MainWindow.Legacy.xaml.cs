/*
 * Drives the launcher's main window: on load it optionally runs the launcher updater, then fills
 * the version drop-down either from the server list merged with stored redeemed betas or, when the
 * server returns null or game checks are off, from InstalledVersions.json. Changing the selection
 * runs CheckSelectedVersion, which stores the status in SelectedVersionIsInstalled, and the launch
 * click branches on that field. Several handlers index AvailableGameVersions with the drop-down's
 * SelectedIndex or search it by the selected item's text, so the array and the drop-down items are
 * expected to hold the same versions in the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Squirrel;
using VivaLauncher.API;
using VivaLauncher.API.CardManager;
using VivaLauncher.API.Components;

namespace VivaLauncher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Roaming application-data folder for the launcher, ending in a backslash; the constructor
        /// creates it and its Resources subfolder before anything reads from them.
        /// </summary>
        private readonly string AppdataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\";

        private RedeemWindow _redeemWindow;

        APIHandler API;
        AvailableGameVersion[] AvailableGameVersions;
        /// <summary>
        /// Installed is the zero value, so SelectedVersionIsInstalled reads Installed until the
        /// first selection check assigns it.
        /// </summary>
        enum VersionStatusType
        {
            Installed = 0,
            HotfixAvailable,
            NotInstalled
        };

        private delegate void SetTextCallback(string text);

        /// <summary>
        /// Set by RefreshSelectionBoxVersions while it clears and refills the drop-down, so the
        /// SelectionChanged events this causes return NotInstalled at once instead of reading disk
        /// or calling the API.
        /// </summary>
        bool DisableVersionCheck = false;
        Process GameProcess;
        PersistentData Persistent;
        VersionStatusType SelectedVersionIsInstalled;
        bool SelectedVersionHotfixAvailable;
        bool Startup;

        /// <summary>
        /// Persistent is loaded before InitializeComponent so it is ready when the Loaded handler
        /// reads its update flags. Without Persistent.json, defaults are used with all four flags
        /// true, an empty string and the game folder under application data; nothing is written to
        /// disk here.
        /// </summary>
        public MainWindow()
        {
            Startup = true;
            API = new APIHandler(this);

            if (!Directory.Exists(AppdataDir))
            {
                Directory.CreateDirectory(AppdataDir);
            }

            var temp = $"{AppdataDir}\\Resources";
            if (!Directory.Exists(temp)) 
                Directory.CreateDirectory(temp);

            var persistentResource = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                     "\\VivaLauncher\\Resources\\Persistent.json";
            if (!File.Exists(persistentResource)) 
                Persistent = new PersistentData(true, true, true, true, "", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Game");
            else
                Persistent = PersistentData.ReadFromFile();

            // A failure while building the XAML tree is shown in an ErrorWindow and the constructor
            // still returns.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                var errorWindow = new ErrorWindow(e);
                errorWindow.ShowDialog();
            }
        }

        /// <summary>
        /// The launcher self-update is awaited first, so it finishes before any game list work
        /// starts.
        /// </summary>
        private async void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            VersionDropDown.Items.Clear();

            MainProgressBar.Visibility = Visibility.Hidden;

            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            if (Persistent.LauncherUpdateChecks)
            {
                var updater = new UpdateManagerWindow();
                await updater.ExecuteAutomaticUpdateAsync();
            }

            if (Persistent.GameUpdateChecks)
            {
                var updatedVersionlist = new List<AvailableGameVersion>();
                // A null result is treated as having no server list, and versions come from
                // InstalledVersions.json instead.
                var updatedAPIVersionList = API.CheckForGameUpdates();
                if (updatedAPIVersionList == null)
                {
                    var installedVersions =
                        JsonConvert.DeserializeObject<List<InstalledGameVersion>>(File.ReadAllText(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                            "\\VivaLauncher\\Resources\\InstalledVersions.json"));

                    // An empty list only changes the placeholder text; the loop below then adds
                    // nothing.
                    if (installedVersions.Count() == 0)
                    {
                        VersionDropDown.Text = "No versions";
                    }

                    foreach (var item in installedVersions) VersionDropDown.Items.Add(item);

                    VersionDropDown.SelectedIndex = 0;
                }
                else
                {
                    for (int i = 0; i < updatedAPIVersionList.Length; i++)
                    {
                        updatedVersionlist.Add(new AvailableGameVersion(updatedAPIVersionList[i]));
                    }

                    //Check for user redemmed beta presence
                    if (File.Exists(DirInfo.AvailableBetaDir.Value))
                    {
                        var listToAppend =
                            JsonConvert.DeserializeObject<List<AvailableGameVersion>>(
                                File.ReadAllText(DirInfo.AvailableBetaDir.Value));

                        // Removals go to this copy because removing from listToAppend while the
                        // foreach enumerates it would throw InvalidOperationException.
                        var str = new List<AvailableGameVersion>(listToAppend);

                        // A stored beta whose code still passes CheckForVersionRemovalsAsync joins
                        // the server list; a failing one is deleted from the file only when
                        // RemoveDepreciatedBetas is set, and otherwise stays in the file but is
                        // left out of the drop-down.
                        foreach (var item in listToAppend)
                        {
                            //Check for beta version removal/depreciation
                            if (await API.CheckForVersionRemovalsAsync(item.Code))
                                updatedVersionlist.Add(item);
                            else if (Persistent.RemoveDepreciatedBetas)
                            {
                                str.Remove(item);

                                // The whole remaining list is rewritten after each removal, so the
                                // file matches the removals made so far.
                                File.WriteAllText(DirInfo.AvailableBetaDir.Value, $"{JsonConvert.SerializeObject(str, formatting: Newtonsoft.Json.Formatting.Indented)}");

                            }
                                
                        }

                    }

                    // Betas are sorted together with the server versions, so a beta with a higher
                    // ladder can come first and become the default selection.
                    updatedVersionlist = SortAvailableGameVersions(updatedVersionlist);

                    foreach (var item in updatedVersionlist)
                    {
                        VersionDropDown.Items.Add(item);
                    }

                    // Assigned before SelectedIndex changes because the SelectionChanged handler
                    // raised by that change indexes this array.
                    this.AvailableGameVersions = updatedVersionlist.ToArray();
                    VersionDropDown.SelectedIndex = 0;
                }
            }
            else
            {
                // With game update checks off, only the locally recorded installed versions are
                // listed.
                if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                 "\\VivaLauncher\\Resources\\InstalledVersions.json"))
                {
                    VersionDropDown.Text = "No versions";
                }
                else
                {
                    var installedVersions = JsonConvert.DeserializeObject<List<InstalledGameVersion>>(
                        File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                        "\\VivaLauncher\\Resources\\InstalledVersions.json"));

                    if (installedVersions.Count() == 0)
                    {
                        VersionDropDown.Text = "No versions";
                    }

                    foreach (var item in installedVersions)
                    {
                        VersionDropDown.Items.Add(item);
                    }

                    VersionDropDown.SelectedIndex = 0;
                }
            }
            Startup = false;
        }

        /// <summary>
        /// Rebuilds the drop-down: stored betas are added first, unsorted, then the sorted server
        /// versions, or InstalledVersions.json entries when the server list is null.
        /// AvailableGameVersions receives only the server versions, or an empty array when the
        /// server list is null.
        /// </summary>
        public async void RefreshSelectionBoxVersions()
        {
            DisableVersionCheck = true;
            VersionDropDown.Items.Clear();

            var updatedVersionlist = new List<AvailableGameVersion>();
            var updatedAPIVersionList = API.CheckForGameUpdates();

            //Check for user redeemed betas presence

            if (File.Exists(DirInfo.AvailableBetaDir.Value))
            {
                var appendList =
                    JsonConvert.DeserializeObject<List<AvailableGameVersion>>(
                        File.ReadAllText(DirInfo.AvailableBetaDir.Value));

                foreach (var item in appendList) 
                    VersionDropDown.Items.Add(item);
            }

            if (updatedAPIVersionList == null)
            {
                var installedVersions =
                    JsonConvert.DeserializeObject<List<InstalledGameVersion>>(
                        File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                         "\\VivaLauncher\\Resources\\InstalledVersions.json"));

                if (installedVersions.Count() == 0)
                {
                    VersionDropDown.Text = "No versions";
                }

                foreach (var item in installedVersions) VersionDropDown.Items.Add(item);
                VersionDropDown.SelectedIndex = 0;
            }
            else if (updatedAPIVersionList != null)
            {
                for (int i = 0; i < updatedAPIVersionList.Length; i++)
                {
                    updatedVersionlist.Add(new AvailableGameVersion(updatedAPIVersionList[i]));
                }

                updatedVersionlist = SortAvailableGameVersions(updatedVersionlist);

                foreach (var item in updatedVersionlist)
                {
                    VersionDropDown.Items.Add(item);
                }
            }

            this.AvailableGameVersions = updatedVersionlist.ToArray();
            VersionDropDown.SelectedIndex = 0;

            DisableVersionCheck = false;
        }

        /// <summary>
        /// Newest first by VersionLadder descending, then HotfixLadder descending; LINQ orderby is
        /// stable, so exact ties keep their input order. Ladders (2,1), (3,0), (2,5) come out as
        /// (3,0), (2,5), (2,1).
        /// </summary>
        private List<AvailableGameVersion> SortAvailableGameVersions(List<AvailableGameVersion> versions)
        {
            var temp = (from version in versions orderby version.VersionLadder descending, version.HotfixLadder descending select version);
            return temp.ToList();
        }

        private AvailableGameVersion[] SortAvailableGameVersions(AvailableGameVersion[] versions)
        {
            var temp = (from version in versions orderby version.VersionLadder descending, version.HotfixLadder descending select version);
            return temp.ToArray();
        }

        /// <summary>
        /// Registers the redeemed beta through the API, then puts a new entry carrying the code at
        /// the front of AvailableGameVersions: reversing [A, B] gives [B, A], adding C gives [B, A,
        /// C], and reversing again gives [C, A, B].
        /// </summary>
        private async void _redeemWindow_OnCodeRedeemed(object sender, RedeemedEventArgs e)
        {
            await API.AddRedeemedBeta(e.ApiVersion, e.Code, this);

            var tempList = new List<AvailableGameVersion>(AvailableGameVersions);

            tempList.Reverse();
            tempList.Add(new AvailableGameVersion(e.ApiVersion, e.Code));
            tempList.Reverse();

            this.AvailableGameVersions = tempList.ToArray();

            var test = new List<AvailableGameVersion>();
            test.Add(new AvailableGameVersion(e.ApiVersion));
            test.AddRange(this.AvailableGameVersions);
        }

        /// <summary>
        /// Finds the version whose VersionName equals the selected item's text; First throws
        /// InvalidOperationException when nothing matches, and nothing here catches it.
        /// </summary>
        private async void CardManagerButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new CardManagerWindow();

            var selectedVersion = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
            var target = from item in AvailableGameVersions
                where item.VersionName == selectedVersion
                select item;

            window.SetCurrentVersion(target.First());
            window.Show();
        }

        /// <summary>
        /// Re-tests every version for vivaproject.exe in its folder under ExecutablesDir, sets
        /// IsInstalled to match, and saves the whole array as indented JSON to the
        /// available-versions file. Both branches add the entry, so order and count stay unchanged.
        /// </summary>
        private void CheckOtherVersions()
        {
            var temp = new List<AvailableGameVersion>();
            for (var i = 0; i < AvailableGameVersions.Length; i++)
                if (File.Exists(DirInfo.ExecutablesDir.Value + "\\" + AvailableGameVersions[i].VersionName +
                                "\\vivaproject.exe"))
                {
                    AvailableGameVersions[i].IsInstalled = true;
                    temp.Add(AvailableGameVersions[i]);
                }
                else
                {
                    AvailableGameVersions[i].IsInstalled = false;
                    temp.Add(AvailableGameVersions[i]);
                }

            File.WriteAllText(
                DirInfo.AvailableVersionsDir.Value,
                JsonConvert.SerializeObject(temp.ToArray(), formatting: Newtonsoft.Json.Formatting.Indented));

            AvailableGameVersions = temp.ToArray();
        }

        /// <summary>
        /// Returns the status and also stores it and updates the buttons. An existing executable
        /// wins; otherwise the matching redeemed-beta entries go to CheckForNewBetaHotfixAsync,
        /// whose Item1 decides HotfixAvailable. That call is waited on synchronously through
        /// Result, so the selection handler blocks until the API answers.
        /// </summary>
        private VersionStatusType CheckSelectedVersion()
        {
            if (DisableVersionCheck)
            {
                return VersionStatusType.NotInstalled;
            }

            List<AvailableGameVersion> list;
            if (File.Exists(DirInfo.AvailableBetaDir.Value))
                list = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(File.ReadAllText(
                    DirInfo.AvailableBetaDir.Value));
            else
                list = new List<AvailableGameVersion>();

            // Matched by name against the selected item's text; with no beta file or no match the
            // query is simply empty.
            var target = from item in list
                where item.VersionName == VersionDropDown.SelectedItem.ToString()
                select item;

            // The executable is found through AvailableGameVersions at the drop-down's index, not
            // through the selected item itself.
            if (File.Exists(DirInfo.ExecutablesDir.Value + "\\" +
                            AvailableGameVersions[VersionDropDown.SelectedIndex].VersionName +
                            "\\vivaproject.exe"))
            {
                SelectedVersionIsInstalled = VersionStatusType.Installed;
                LaunchButton.Content = "Play";
                OpenDirButton.IsEnabled = true;
                return VersionStatusType.Installed;
            }

            if (API.CheckForNewBetaHotfixAsync(target).Result.Item1)
            {
                SelectedVersionIsInstalled = VersionStatusType.HotfixAvailable;
                SelectedVersionHotfixAvailable = true;
                // The caption for this case is set by VersionDropDown_OnSelectionChanged.
                OpenDirButton.IsEnabled = false;
                return VersionStatusType.HotfixAvailable;
            }


            SelectedVersionIsInstalled = VersionStatusType.NotInstalled;
            LaunchButton.Content = "Download";
            OpenDirButton.IsEnabled = false;
            return VersionStatusType.NotInstalled;
        }

        /// <summary>
        /// Ends the process outright; the image wired to this handler is collapsed in the XAML, so
        /// the X button's Close handler is the one users reach.
        /// </summary>
        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Environment.Exit(0);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Acts on the status stored by the last selection check rather than checking disk again.
        /// </summary>
        private async void LaunchButton_OnClick(object sender, RoutedEventArgs e)
        {
            switch (SelectedVersionIsInstalled)
            {
                case VersionStatusType.Installed:
                    var selectedVersion = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
                    GameProcess = new Process();
                    // With shell execute, the default here, the relative FileName below is found
                    // through this working directory, built from the API-conformed folder name of
                    // the selected version.
                    GameProcess.StartInfo.WorkingDirectory = $"{DirInfo.ExecutablesDir.Value}\\{API.ConformVersionDirName(selectedVersion)}";
                    GameProcess.StartInfo.FileName = "vivaproject.exe";

                    // Cards are synced for this version before the game starts; an exception from
                    // the sync window or from starting the process ends the click without any
                    // message.
                    try
                    {
                        var cardSyncWindow = new CardSyncWindow();
                        cardSyncWindow.Show();
                        await cardSyncWindow.SyncCards(selectedVersion);
                        cardSyncWindow.Close();
                        GameProcess.Start();
                    }
                    catch (Exception) { }

                    break;
                case VersionStatusType.HotfixAvailable:
                    // Reads the redeemed-beta file again and passes the entries named like the
                    // selection to CheckForNewBetaHotfixAsync.
                    var target = from item in
                            JsonConvert.DeserializeObject<List<AvailableGameVersion>>(
                                File.ReadAllText(DirInfo.AvailableBetaDir.Value))
                        where item.VersionName == VersionDropDown.SelectedItem.ToString()
                        select item;

                    await API.CheckForNewBetaHotfixAsync(target);
                    break;
                case VersionStatusType.NotInstalled:
                    // The button is enabled when clicked, so this toggle disables it while the
                    // install runs.
                    LaunchButton.IsEnabled = !LaunchButton.IsEnabled;
                    MainProgressBar.Visibility = Visibility.Visible;

                    var betas = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();

                    var tempTarget = from item in AvailableGameVersions
                        where item.VersionName == VersionDropDown.SelectedItem.ToString()
                        select item;

                    // Entries of Type "beta" download with their stored redeem code; every other
                    // type installs from the entry at the selected index, reporting to the
                    // progress bar and label.
                    if (tempTarget.First().Type == "beta")
                    {
                        await API.DownloadRedeemedBetaAsync(tempTarget.First(), tempTarget.First().Code, this);
                    }
                    else
                    {
                        await API.InstallGameVersionAsync(AvailableGameVersions[VersionDropDown.SelectedIndex],
                            MainProgressBar, MainProgressBarLabel);
                    }

                    MainProgressBar.Visibility = Visibility.Visible;

                    // After installing, the selected status and every version's IsInstalled are
                    // refreshed from disk and saved before the button is enabled again.
                    CheckSelectedVersion();
                    CheckOtherVersions();

                    LaunchButton.IsEnabled = true;
                    MainProgressBar.Visibility = Visibility.Hidden;
                    MainProgressBarLabel.Visibility = Visibility.Hidden;

                    break;
                default:
                    var errorWindow = new ErrorWindow(new Exception("VersionStatusType returned an invalid type"));
                    errorWindow.ShowDialog();
                    break;
            }
        }

        /// <summary>
        /// Starting a directory path through Process.Start opens it in the shell's file browser; a
        /// failure such as a missing folder is shown in ErrorWindow.
        /// </summary>
        private void OpenDirButton_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedVersion = VersionDropDown.Items[VersionDropDown.SelectedIndex].ToString();
            var appendedVersionName = $"{DirInfo.ExecutablesDir.Value}\\{API.ConformVersionDirName(selectedVersion)}";

            try
            {
                Process.Start(appendedVersionName);
            }
            catch (Exception exception)
            {
                var errorWindow = new ErrorWindow(exception);
                errorWindow.Show();
            }
        }

        /// <summary>
        /// Each click creates a new RedeemWindow that shares this window's APIHandler and reports
        /// successful codes back through OnCodeRedeemed.
        /// </summary>
        private void RedeemButton_OnClick(object sender, RoutedEventArgs e)
        {
            _redeemWindow = new RedeemWindow();
            _redeemWindow.SetAPI(API);
            _redeemWindow.OnCodeRedeemed += _redeemWindow_OnCodeRedeemed;
            _redeemWindow.Show();
        }

        private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow();
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// Checks the Squirrel release feed, asks before applying any release and then tells the
        /// user to restart; any failure is shown in ErrorWindow.
        /// </summary>
        [Obsolete("Updates should be handled through the Update Manager window")]
        private async void UpdateButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            using (var mgr = new UpdateManager("http://updates.example/Launcher/Updates/"))
            {
                try
                {
                    if ((await mgr.CheckForUpdate()).ReleasesToApply.Any())
                    {
                        if (MessageBox.Show("A launcher update is avaliable. Update launcher now?", "Launcher Update",
                                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

                        mgr.UpdateApp();
                        MessageBox.Show("Update Completed. Restart launcher to apply the update.");
                    }
                    else
                    {
                        MessageBox.Show("The launcher is up to date!", "Launcher Update", MessageBoxButton.OK);
                    }
                }
                catch (Exception exception)
                {
                    var errorWindow = new ErrorWindow(exception);
                    errorWindow.Show();
                }
            }
        }

        /// <summary>
        /// Maps the status to the launch caption; HotfixAvailable gets its caption only here.
        /// </summary>
        private void VersionDropDown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedVersionIsInstalled = CheckSelectedVersion();
            if (SelectedVersionIsInstalled == VersionStatusType.Installed) LaunchButton.Content = "Play";
            if (SelectedVersionIsInstalled == VersionStatusType.HotfixAvailable) LaunchButton.Content = "Update";
            if (SelectedVersionIsInstalled == VersionStatusType.NotInstalled) LaunchButton.Content = "Download";
        }

        /// <summary>
        /// The window has no title bar because WindowStyle is None, so a left-button press anywhere
        /// on it drags the window.
        /// </summary>
        private void Window_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
