/*
 * Runs the launcher's startup sequence when the window loads. It reads or creates the settings,
 * and when no local database exists yet it builds one and moves the installed card lists from the
 * old JSON files into it. It then optionally checks for, downloads and applies launcher updates
 * through the nested StartupAutoUpdateManager, records game versions not seen before, and finally
 * hides itself and opens the main window. Each stage reports on the primary bar through UpdateBar,
 * while download progress arrives as events from the update manager and is drawn through
 * UpdateSecondaryBar. The stages run strictly in order inside one async Loaded handler, and the
 * process exits once the main window closes.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Data;
using Data.DbModels;
using Data.JsonModels;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Squirrel;
using VivaLauncher.API;
using VivaLauncher.API.Components;
using VivaLauncher.Configuration;
namespace VivaLauncher
{
    public partial class StartupWindow : Window
    {
        // Collection of all installed game versions. Date installed and path to the version
        public List<InstalledGameVersion> InstalledGameVersions { get; set; }

        public StartupWindow() => InitializeComponent();

        /// <summary>
        /// Each await resumes on the UI thread, so the labels repaint between stages and UpdateBar
        /// can touch the controls directly.
        /// </summary>
        private async void StartupWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            #region ConfigurationLoader
            UpdateBar("Loading configuration from file...", true);
            // Try to load the configuration from file. Upon failure, set deaults
            Configuration.PersistentData config = null;
            // Only a JsonSerializationException is treated as a bad file; config stays null and
            // the defaults below replace it.
            try
            {
                config = Configuration.PersistentData.ReadFromFile();
            }
            catch (JsonSerializationException)
            {
                UpdateBar("Configuration file malformed, missing, or outdated. Creating new configuration file...", true);
            }

            if (config == null)
            {
                // Defaults are written straight back to disk so the next start reads them instead
                // of rebuilding them; the game directory sits under the roaming AppData folder.
                config = new Configuration.PersistentData();
                config.APISegmentType = "api";
                config.GameInstallDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Game";
                config.GameUpdateChecks = true;
                config.IsFirstStart = true;
                config.LauncherUpdateChecks = true;
                config.RemoveDepreciatedBetas = true;
                config.SaveDataToFile();
            }
            UpdateBar("Configuration complete!", true);
            #endregion
            #region Initialize Database

            // The database file's existence decides whether migration runs: it happens only when
            // LauncherData.db is absent, so once the file exists this whole block is skipped on
            // later starts.
            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                             @"\VivaLauncher\LauncherData.db"))
            {
                using (VivaDbContext context = new VivaDbContext())
                {
                    // EnsureCreatedAsync builds the schema from the context's model when the
                    // database does not exist yet.
                    await context.Database.EnsureCreatedAsync();

                    using var httpClient = new HttpClient();
                    // The API path segment is taken by reading the settings file again rather than
                    // from the config object above. When the cards cannot be fetched the new
                    // database is deleted again, so the migration runs on the next start, and the
                    // launcher closes after showing the error.
                    string response;
                    try
                    {
                        response = await httpClient.GetStringAsync(
                            ServerAddress.Resolve($"https://api.example/{Configuration.PersistentData.ReadFromFile().APISegmentType}/cards"));
                    }
                    catch (HttpRequestException exception)
                    {
                        await context.Database.EnsureDeletedAsync();
                        ErrorWindow errorWindow = new ErrorWindow(exception);
                        errorWindow.ShowDialog();
                        Environment.Exit(1);
                        return;
                    }
                    // The result is indexed by group: index 1 holds clothing cards, all of which
                    // are wrapped below, and index 0 holds the character entries.
                    var cards = Data.JsonModels.CardResponse.CardResponseFromJson(response);
                    
                    var clothCardList= new List<ClothingCardModel>();
                    for(int i = 0; i < cards[1].Length; i++)
                        clothCardList.Add(new ClothingCardModel(cards[1][i]));

                    // A missing JSON file counts as no installed cards, so the matching loop below
                    // runs zero times.
                    string[] installedJsonCharacterCards;
                    if (File.Exists(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCards.json"))
                        installedJsonCharacterCards =
                            JsonConvert.DeserializeObject<string[]>(
                                File.ReadAllText(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCards.json"));
                    else
                        installedJsonCharacterCards = new string[0];

                    var charCardList = new List<CharacterCardModel>();
                    var skinCardList = new List<CharacterSkinCardModel>();
                    // Character entries come in adjacent pairs, a Character entry at i and its
                    // partner at i + 1. For a Character at index 4, the character model is built
                    // from entries 4 then 5 and the skin model from 5 then 4. Entries of other
                    // types are skipped as leads.
                    for (int i = 0; i < cards[0].Length; i++)
                    {
                        if (cards[0][i].Type == Data.JsonModels.TypeEnum.Character)
                        {
                            var charmodel =
                                new CharacterCardModel(new ClothingCardModel(cards[0][i]),
                                    new ClothingCardModel(cards[0][i + 1]));
                            var skinModel = new CharacterSkinCardModel(new ClothingCardModel(cards[0][i+1]),new ClothingCardModel(cards[0][i]));
                            charCardList.Add(charmodel);
                            skinCardList.Add(skinModel);
                        }
                    }

                    // Add installed cards to the database
                    for (int i = 0; i < installedJsonCharacterCards.Length; i++)
                    {
                        // Character names are matched with GetCardFileName, whereas clothing cards
                        // below use GetCardFileNameWithExtension; the first match wins and
                        // unmatched names are ignored.
                        var charModel =
                            charCardList.Where(x => x.GetCardFileName() == installedJsonCharacterCards[i])
                                .FirstOrDefault();
                        if (!(charModel is null))
                        {
                            var skinModel =
                                skinCardList.Where(x => x.ID == charModel.AssociatedSkinCardID).FirstOrDefault();
                            // The skin is linked back to its character before either is stored, so
                            // the pair points at each other through AssociatedSkinCardID and
                            // AssociatedCharacterCardID.
                            skinModel.AssociatedCharacterCardID = charModel.ID;
                            // The pair is added only when neither id is found, and FindAsync also
                            // sees entities already added in this context, so a name listed twice
                            // does not add the pair twice.
                            if (await context.InstalledCharacterCards.FindAsync(charModel.ID) == null)
                                if (await context.InstalledCharacterSkinCards.FindAsync(skinModel.ID) == null)
                                {
                                    await context.InstalledCharacterCards.AddAsync(charModel);
                                    await context.InstalledCharacterSkinCards.AddAsync(skinModel);
                                }
                        }
                    }

                    string[] installedJsonClothingCards;
                    if (File.Exists(DirInfo.AppdataDir.Value + "\\Resources\\InstalledClothingCards.json"))
                        installedJsonClothingCards =
                            JsonConvert.DeserializeObject<string[]>(
                                File.ReadAllText(DirInfo.AppdataDir.Value + "\\Resources\\InstalledClothingCards.json"));
                    else
                        installedJsonClothingCards = new string[0];

                    for (int i = 0; i < installedJsonClothingCards.Length; i++)
                    {
                        var model = clothCardList
                            .Where(x => x.GetCardFileNameWithExtension() == installedJsonClothingCards[i])
                            .FirstOrDefault();
                        if (model != null)
                            if (await context.InstalledClothingCards.FindAsync(model.Id) == null)
                                await context.InstalledClothingCards.AddAsync(model);
                    }

                    // Nothing is written until this single SaveChanges, after both JSON lists have
                    // been processed.
                    context.SaveChanges();
                    // The old files are deleted only on Yes; File.Delete does nothing for a path
                    // that does not exist.
                    if (MessageBox.Show(
                            "Your card data was migrated from json files to a new flatfile database.\n Do you want to delete the old json files?",
                            "Data Migration", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.Yes)
                    {
                        File.Delete(DirInfo.AppdataDir.Value + "\\Resources\\InstalledClothingCards.json");
                        File.Delete(DirInfo.AppdataDir.Value + "\\Resources\\InstalledCharacterCards.json");
                    }
                }

            }
            #endregion

            #region AutoUpdater
            // Progress is shown as steps out of five; the later calls pass 400 of 500, which draws
            // the same fraction as 4 of 5.
            if (config.LauncherUpdateChecks)
            {
                UpdateBar("Checking for updates: Step 1 - Initializing update manager", false, 1, 5);
                var updateManager = new StartupAutoUpdateManager();
                UpdateBar("Checking for updates: Step 2 - Communicating with server...", false, 2, 5);

                try
                {
                    UpdateInfo updateInfo = await updateManager.CheckForUpdates();
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        UpdateBar("Checking for updates: Step 3 - Downloading updates...", false, 3, 5);
                        // The handler is attached only once an update is found, so download
                        // progress flows from Squirrel through SendUpdateBarEvent and
                        // UpdateProgressChanged into UpdateSecondaryBar, which shows the secondary
                        // bar.
                        updateManager.UpdateProgressChanged += (s, ev) =>
                        {
                            UpdateSecondaryBar($"Checking for updates: Step 3 - Downloading updates {ev.Progress}% done", false, ev.Progress, 100, true);
                        };

                        await updateManager.DownloadUpdates(updateInfo);
                        // ApplyUpdates reports through the same event, so the secondary bar keeps
                        // moving while the primary bar is indeterminate.
                        UpdateBar("Checking for updates: Step 4 - Installing updates...", true);
                        await updateManager.ApplyUpdates(updateInfo);
                        // Passing only a message also hides the secondary bar, because visibility
                        // defaults to false.
                        UpdateSecondaryBar("");
                        UpdateBar("Update complete! Restart to apply", false, 400, 500);
                    }
                    else UpdateBar("Checking for updates: Step 4 - No updates found", false, 400, 500);
                }
                catch (Exception exception)
                {
                    // A launcher not installed through Squirrel is recognised by the exception's
                    // message text and startup simply continues; any other failure is shown in a
                    // modal error window, after which startup also continues.
                    if (exception.Message.Contains("Update.exe not found, not a Squirrel-installed app?"))
                        UpdateBar("Not a squirrel installation", false, 4, 5);

                    else
                    {
                        ErrorWindow errWindow = new ErrorWindow(exception);
                        errWindow.ShowDialog();
                    }

                }
            }
            else UpdateBar("Checking for updates: Update checks disabled. Skipping...");
            #endregion

            #region BackgroundServices

            // The one-second pause leaves the last update status on screen before the next stage
            // replaces it.
            await Task.Delay(1000);
            UpdateBar("Fetching available game versions...", false, 4, 5);
            using (var context = new VivaDbContext())
            {
                var api = new APIHandler();
                try
                {
                    // A null result adds nothing, and the later save still runs.
                    APIVersion[] apiReturn = api.GetGameUpdates();
                    if (apiReturn != null)
                    {
                        foreach (var version in apiReturn)
                        {
                            // Versions are keyed by VersionName; an existing row is left as it is,
                            // so only names not seen before are added, marked as not installed and
                            // with no code.
                            GameVersionModel model = await context.AvailableGameVersions.FindAsync(version.VersionName);
                            if (model == null)
                            {
                                model = new GameVersionModel();
                                model.Code = null;
                                model.DirectDownloadUri = version.DirectDownloadUri;
                                model.VersionName = version.VersionName;
                                model.VersionLadder = version.VersionLadder;
                                model.HotfixLadder = version.HotfixLadder;
                                model.IsInstalled = false;
                                model.Type = GameVersionModel.GameVersionType.Release;
                                await context.AvailableGameVersions.AddAsync(model);
                            }
                        }
                    }
                }
                catch (API.APIExceptions.ServerTimedOutException timeOutException)
                {
                    // Only a server timeout is caught here; the error is shown modally and startup
                    // continues.
                    ErrorWindow errorWindow = new ErrorWindow(timeOutException);
                    errorWindow.ShowDialog();

                }

                // The save sits after the try block, so it runs whether or not the version fetch
                // timed out.
                await context.SaveChangesAsync();
            }

            #endregion

            #region ShutdownLauncher
            UpdateBar("Startup complete!", false, 5, 5);
            // Hiding rather than closing keeps this window alive while the main window runs
            // modally, and Environment.Exit ends the process once the main window closes.
            this.Hide();   // hide the startup window
            MainWindow mainWindow = new MainWindow();
            mainWindow.ShowDialog();
            Environment.Exit(0);
            #endregion
        }

        /// <summary>
        /// Sets the primary label and bar; value and maximum are applied only for determinate
        /// progress, so an indeterminate call leaves the earlier numbers in place.
        /// </summary>
        private void UpdateBar(string message, bool IsIndeterminate = false, int value = 0, int maxValue = 100)
        {
            ProgressLabel.Content = message;
            ProgressBar.IsIndeterminate = IsIndeterminate;
            if (!IsIndeterminate)
            {
                ProgressBar.Value = value;
                ProgressBar.Maximum = maxValue;
            }
        }

        /// <summary>
        /// Works like UpdateBar for the secondary bar but goes through Dispatcher.Invoke, so
        /// progress callbacks can call it. The bar and label are shown only when visibility is
        /// true; Hidden otherwise keeps their layout space.
        /// </summary>
        private void UpdateSecondaryBar(string message, bool IsIndeterminate = false, int value = 0, int maxValue = 100, bool visibility = false)
        {
            Dispatcher.Invoke(() =>
            {
                SecondaryProgressLabel.Content = message;
                SecondaryProgressBar.IsIndeterminate = IsIndeterminate;
                if (!IsIndeterminate)
                {
                    SecondaryProgressBar.Value = value;
                    SecondaryProgressBar.Maximum = maxValue;
                }

                if (visibility)
                {
                    SecondaryProgressBar.Visibility = Visibility.Visible;
                    SecondaryProgressLabel.Visibility = Visibility.Visible;
                }

                else
                {
                    SecondaryProgressBar.Visibility = Visibility.Hidden;
                    SecondaryProgressLabel.Visibility = Visibility.Hidden;
                }
            });
        }

        /// <summary>
        /// Wraps Squirrel's UpdateManager for the check, download and apply steps. Each method
        /// opens and disposes its own UpdateManager against the same feed, so no instance is shared
        /// between steps, and progress reaches subscribers through UpdateProgressChanged.
        /// </summary>
        private class StartupAutoUpdateManager
        {
            public event EventHandler<UpdateProgressEventArgs> UpdateProgressChanged;
            /// <summary>
            /// Carries the percentage reported by Squirrel together with a multiplier supplied by
            /// the sender.
            /// </summary>
            public class UpdateProgressEventArgs : EventArgs
            {
                private int progressUpdateMultiplier;
                public UpdateProgressEventArgs(int progress, int multiplier)
                {
                    this.progress = progress;
                    this.progressUpdateMultiplier = multiplier;
                }

                private int progress;

                public int Progress
                {
                    get { return progress; }
                    set { progress = value; }
                }

                public int ProgressUpdateMultiplier
                {
                    get { return progressUpdateMultiplier; }
                    set { progressUpdateMultiplier = value; }
                }

            }
            /// <summary>
            /// The error is shown in a modal window and then rethrown, so the caller's catch still
            /// receives the original exception.
            /// </summary>
            public async Task<UpdateInfo> CheckForUpdates()
            {
                using (var manager = new UpdateManager(ServerAddress.Resolve(@"https://launcher.example/Launcher/Updates/")))
                {
                    try
                    {
                        return await manager.CheckForUpdate();
                    }
                    catch (Exception exception)
                    {
                        ErrorWindow errorWindow = new ErrorWindow(exception);
                        errorWindow.ShowDialog();
                        throw;
                    }
                }
            }

            public async Task DownloadUpdates(UpdateInfo updates)
            {
                using (var manager = new UpdateManager(ServerAddress.Resolve(@"https://launcher.example/Launcher/Updates/")))
                {
                    await manager.DownloadReleases(updates.ReleasesToApply, SendUpdateBarEvent);
                }


            }

            public async Task ApplyUpdates(UpdateInfo updates)
            {
                using (var manager = new UpdateManager(ServerAddress.Resolve(@"https://launcher.example/Launcher/Updates/")))
                {
                    await manager.ApplyReleases(updates, SendUpdateBarEvent);

                }
            }

            /// <summary>
            /// Turns Squirrel's integer progress callback into an UpdateProgressChanged event with
            /// multiplier 3; the null-conditional call drops progress when nobody is subscribed.
            /// </summary>
            private void SendUpdateBarEvent(int i)
            {
                UpdateProgressChanged?.Invoke(this, new UpdateProgressEventArgs(i, 3));
            }

            private void SendUpdateBarEvent2(int i)
            {
                UpdateProgressChanged?.Invoke(this, new UpdateProgressEventArgs(i, 4));
            }
        }
    }
}
