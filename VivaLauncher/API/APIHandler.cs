/*
 * Talks to the game portal's HTTP API and installs game builds for the launcher. Both constructors
 * build a shared HttpClient, whose base address includes the API segment saved in PersistentData,
 * and a shared WebClient. Every later request and download goes through these two objects except
 * RedeemCodeAsync, which makes its own clients. Version lists come from the downloads endpoint.
 * The install methods fetch an archive into the temp folder, extract it with the SevenZip library
 * into DirInfo.ExecutablesDir, rename the folder to the version name, mark the database row
 * installed and then post a download count.
 */
using SevenZip;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using VivaLauncher.API.APIExceptions;
using VivaLauncher.API.Components;
using VivaLauncher.Configuration;
using Data.DbModels;

using static Data.DbModels.GameVersionModel;

namespace VivaLauncher.API
{
    public class APIHandler
    {
        #region Private members

        /// <summary>
        /// Shared client for the downloads list, the removal check and the download report; its
        /// default headers carry the User-Agent, and CheckForVersionRemovalsAsync adds a Verify
        /// header to them for the length of one request.
        /// </summary>
        private HttpClient _HttpClient;
        private Label _label;
        private ProgressBar _progressBar;
        /// <summary>
        /// Shared by both install methods for the archive and the 7z.dll download; each install
        /// detaches its progress handler once the archive finishes, so handlers do not pile up
        /// across calls.
        /// </summary>
        private WebClient _WebClient;
        private MainWindow MainWindow;

        #endregion Private members

        #region Public members

        /// <summary>
        /// Release builds from the last successful GetGameUpdates call; a later call that fails to
        /// parse leaves the earlier value in place (null before any success).
        /// </summary>
        public APIVersion[] AvaliableVersions { get; private set; }

        #endregion Public members

        #region Constructors

        /// <summary>
        /// Reading PersistentData here can itself create and write the settings file on a first
        /// run.
        /// </summary>
        public APIHandler(MainWindow window)
        {
            _HttpClient = new HttpClient();
            _HttpClient.BaseAddress = new Uri(ServerAddress.Resolve("https://game-portal.example/" + Configuration.PersistentData.ReadFromFile().APISegmentType + "/"));
            _HttpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            _WebClient = new WebClient();
            MainWindow = window;
        }

        /// <summary>
        /// Same client setup as the window constructor, but no window is stored.
        /// </summary>
        public APIHandler()
        {
            _HttpClient = new HttpClient();
            _HttpClient.BaseAddress = new Uri(ServerAddress.Resolve("https://game-portal.example/" + Configuration.PersistentData.ReadFromFile().APISegmentType + "/"));
            _HttpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            _WebClient = new WebClient();
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Stores a redeemed beta as an uninstalled Beta row that keeps its code; the window's
        /// version list is refreshed only after the save completes.
        /// </summary>
        public async Task AddRedeemedBeta(APIVersion version, string code, MainWindow mainWindow)
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                await context.AvailableGameVersions.AddAsync(
                    new GameVersionModel()
                    {
                        Code = code,
                        DirectDownloadUri = version.DirectDownloadUri,
                        VersionName = version.VersionName,
                        VersionLadder = version.VersionLadder,
                        HotfixLadder = version.HotfixLadder,
                        IsInstalled = false,
                        Type = GameVersionType.Beta
                    });
                await context.SaveChangesAsync();
            }
            await mainWindow.RefreshSelectionBoxVersions();
        }

        /// <summary>
        /// Fetches the full version list synchronously by blocking on .Result, so a call from the
        /// UI thread holds that thread until the reply arrives. It keeps only entries whose Type is
        /// exactly "release" (case-sensitive), stores them in AvaliableVersions and returns that
        /// property.
        /// </summary>
        public APIVersion[] GetGameUpdates()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                using (VivaDbContext context = new VivaDbContext())
                {
                    string response = _HttpClient.GetAsync("downloads").Result.Content.ReadAsStringAsync().Result;
                    // A timeout error page comes back as HTML rather than JSON, so it is
                    // recognised by its title before any parsing is attempted.
                    if (response.Contains("<title>game-portal.example | 522: Connection timed out</title>"))
                        throw new ServerTimedOutException("Http 511: Server timed out. Could not retrieve game information");
                    else
                    {
                        try
                        {
                            // A parse failure shows a modal error window, then falls through to
                            // return whatever AvaliableVersions already held.
                            APIVersion[] versions = APIVersion.APIVersionFromJson(response);
                            List<APIVersion> releases = new List<APIVersion>();
                            for (int index = 0; index < versions.Length; index++)
                            {
                                if (versions[index].Type == "release")
                                {
                                    releases.Add(versions[index]);
                                }
                            }
                            // Order is kept: for entries typed release, beta, release, the first
                            // and third are stored in that order.
                            AvaliableVersions = releases.ToArray();
                        }
                        catch (Exception ex)
                        {
                            ErrorWindow error = new ErrorWindow(ex);
                            error.ShowDialog();
                        }
                        return AvaliableVersions;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the body is exactly the rejection text, so any other reply,
        /// including an error page, counts as the code still being valid.
        /// </summary>
        public async Task<bool> CheckForVersionRemovalsAsync(string code)
        {
            // Clearing the defaults also drops the User-Agent set in the constructor, which is why
            // it is added back two lines later.
            _HttpClient.DefaultRequestHeaders.Clear();
            _HttpClient.DefaultRequestHeaders.Add("Verify", code);
            _HttpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            string response = await (await _HttpClient.GetAsync("downloads")).Content.ReadAsStringAsync();
            // Removing Verify keeps the code off later requests on the shared client, such as the
            // downloads list and the download report.
            _HttpClient.DefaultRequestHeaders.Remove("Verify");
            if (response == "Incorrect verification key!")
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Deletes a tree depth-first. Files go first, with their attributes reset to Normal so
        /// read-only files can be removed, then each subdirectory recursively, and last the
        /// now-empty directory through a non-recursive Directory.Delete, which throws if anything
        /// is left in it.
        /// </summary>
        public void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Installs a password-protected beta the same way InstallGameVersionAsync installs a
        /// public build, but it drives the window's main progress bar and passes the redeem code to
        /// the extractor as the archive password. The row is looked up by VersionName as its key.
        /// SaveChangesAsync runs after the try block, so it persists whichever flags were set
        /// before any failure.
        /// </summary>
        public async Task DownloadRedeemedBetaAsync(GameVersionModel version, string code, MainWindow mainWindow)
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                GameVersionModel model = await context.AvailableGameVersions.FindAsync(version.VersionName);
                mainWindow.MainProgressBar.Visibility = Visibility.Visible;
                mainWindow.MainProgressBarLabel.Visibility = Visibility.Visible;
                DownloadProgressChangedEventHandler progressChanged = (s, e) =>
                {
                    mainWindow.MainProgressBar.Maximum = e.TotalBytesToReceive; mainWindow.MainProgressBar.Value = e.BytesReceived;
                    // Example: 3145728 of 10485760 bytes shows as 3.0Mb/10.0Mb (30%).
                    mainWindow.MainProgressBarLabel.Content = $"{FormatSize(e.BytesReceived)}/{FormatSize(e.TotalBytesToReceive)} ({e.ProgressPercentage}%)";
                };
                _WebClient.DownloadProgressChanged += progressChanged;
                // The archive is saved in the temp folder as the version name plus .rar, for
                // example "Viva Project 0.8.rar"; the same expression is rebuilt for reading and
                // deleting, so all copies must stay identical.
                await _WebClient.DownloadFileTaskAsync(version.DirectDownloadUri, Path.GetTempPath() + version.VersionName + ".rar");
                _WebClient.DownloadProgressChanged -= progressChanged;
                using (Stream stream = File.OpenRead(Path.GetTempPath() + version.VersionName + ".rar"))
                {
                    // 7z.dll is expected beside VivaLauncher.dll. CodeBase gives the assembly's
                    // file URI, whose unescaped path has the file name swapped; the library is
                    // downloaded once if it is absent, and SetLibraryPath then points the
                    // extractor at it. This relies on the assembly file being named exactly
                    // VivaLauncher.dll.
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    string path = Uri.UnescapeDataString(uri.Path);
                    if (!File.Exists(path.Replace("VivaLauncher.dll", "7z.dll")))
                        await _WebClient.DownloadFileTaskAsync(new Uri(ServerAddress.Resolve("https://downloads.example/launcher/updates/7z.dll")), path.Replace("VivaLauncher.dll", "7z.dll"));
                    SevenZipBase.SetLibraryPath(path.Replace("VivaLauncher.dll", "7z.dll"));
                    MainWindow.Dispatcher.Invoke(() =>
                    {
                        mainWindow.MainProgressBarLabel.Content = "Extracting/Decrypting...";
                    });
                    try
                    {
                        stream.Position = 0;
                        // The redeem code is the archive password; any exception in this block is
                        // shown in a non-modal error window and not rethrown.
                        using (SevenZipExtractor extractor = new SevenZipExtractor(stream, code))
                        {
                            extractor.ExtractArchive(DirInfo.ExecutablesDir.Value);
                        }
                        // The extracted folder is found by the last space-separated word of the
                        // version name. For "Viva Project 0.8" the pattern is "0.8", and the first
                        // subdirectory of ExecutablesDir whose path contains it is taken; if none
                        // matches, extractedDir is null and the next line throws into the catch.
                        string pattern = version.VersionName.Split(' ')[version.VersionName.Split(' ').Length - 1];
                        string extractedDir = Directory.GetDirectories(DirInfo.ExecutablesDir.Value).Where(x => x.Contains(pattern)).FirstOrDefault();
                        // The folder is renamed within the same parent to the full version name,
                        // e.g. ...\Build 0.8 becomes ...\Viva Project 0.8; no move happens when
                        // the names already match.
                        string versionDir = extractedDir.Remove(extractedDir.LastIndexOf("\\")) + "\\" + version.VersionName;
                        if (extractedDir != versionDir)
                        {
                            Directory.Move(extractedDir, versionDir);
                        }
                        // LocalExePath receives the renamed folder path, the same value as
                        // versionDir.
                        model.LocalExePath = extractedDir.Remove(extractedDir.LastIndexOf("\\")) + "\\" + version.VersionName;
                        model.IsInstalled = true;
                        // Flags the caller's object as well as the tracked row; only the row is
                        // persisted by SaveChangesAsync.
                        version.IsInstalled = true;
                        // The read handle is closed before File.Delete, since an open handle stops
                        // the temp archive from being deleted on Windows; the using block's later
                        // dispose then does nothing.
                        stream.Dispose();
                        File.Delete(Path.GetTempPath() + version.VersionName + ".rar");
                        mainWindow.MainProgressBar.Visibility = Visibility.Hidden;
                        mainWindow.MainProgressBarLabel.Visibility = Visibility.Hidden;
                        await Task.Delay(1000);
                        await ReportDownloadAsync(version.VersionName);
                    }
                    catch (Exception ex)
                    {
                        ErrorWindow window = new ErrorWindow(ex);
                        window.Show();
                    }
                }
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Installs a public build. It downloads the archive with progress shown on the given bar
        /// and label, extracts it without a password into ExecutablesDir, renames the folder to the
        /// version name, marks the row installed and reports the download. On failure the error is
        /// shown and the label hidden; the row is still saved at the end, so only flags set before
        /// the failure persist.
        /// </summary>
        public async Task InstallGameVersionAsync(GameVersionModel version, ProgressBar bar, Label label)
        {
            using (VivaDbContext context = new VivaDbContext())
            {
                GameVersionModel model = context.AvailableGameVersions.Find(version.VersionName);
                _label = label;
                _progressBar = bar;
                label.Visibility = Visibility.Visible;
                DownloadProgressChangedEventHandler progressChanged = (s, e) =>
                {
                    bar.Maximum = e.TotalBytesToReceive; bar.Value = e.BytesReceived;
                    label.Content = $"{FormatSize(e.BytesReceived)}/{FormatSize(e.TotalBytesToReceive)} ({e.ProgressPercentage}%)";
                };
                _WebClient.DownloadProgressChanged += progressChanged;
                await _WebClient.DownloadFileTaskAsync(version.DirectDownloadUri, Path.GetTempPath() + version.VersionName + ".rar");
                _WebClient.DownloadProgressChanged -= progressChanged;
                label.Content = "Extracting: ....";
                using (Stream stream = File.OpenRead(Path.GetTempPath() + version.VersionName + ".rar"))
                {
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    string path = Uri.UnescapeDataString(uri.Path);
                    if (!File.Exists(path.Replace("VivaLauncher.dll", "7z.dll")))
                        await _WebClient.DownloadFileTaskAsync(new Uri(ServerAddress.Resolve("https://downloads.example/launcher/updates/7z.dll")), path.Replace("VivaLauncher.dll", "7z.dll"));
                    SevenZipBase.SetLibraryPath(path.Replace("VivaLauncher.dll", "7z.dll"));
                    try
                    {
                        using (SevenZipExtractor extractor = new SevenZipExtractor(stream))
                        {
                            extractor.ExtractArchive(DirInfo.ExecutablesDir.Value);
                        }
                        string pattern = version.VersionName.Split(' ')[version.VersionName.Split(' ').Length - 1];
                        string extractedDir = Directory.GetDirectories(DirInfo.ExecutablesDir.Value).Where(x => x.Contains(pattern)).FirstOrDefault();
                        string versionDir = extractedDir.Remove(extractedDir.LastIndexOf("\\")) + "\\" + version.VersionName;
                        if (extractedDir != versionDir)
                        {
                            Directory.Move(extractedDir, versionDir);
                        }
                        model.LocalExePath = extractedDir.Remove(extractedDir.LastIndexOf("\\")) + "\\" + version.VersionName;
                        model.IsInstalled = true;
                        stream.Dispose();
                        File.Delete(Path.GetTempPath() + version.VersionName + ".rar");
                        await Task.Delay(1000);
                        label.Content = "Ready";
                        bar.Visibility = Visibility.Hidden;
                        label.Visibility = Visibility.Hidden;
                        model.IsInstalled = true;
                        await ReportDownloadAsync(version.VersionName);
                    }
                    catch (Exception ex)
                    {
                        ErrorWindow window = new ErrorWindow(ex);
                        window.Show();
                        label.Visibility = Visibility.Hidden;
                    }
                }
                label.Visibility = Visibility.Hidden;
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Checks a redeem code with a fresh client that carries it in the Verify header, leaving
        /// the shared client's headers untouched. The result is (false, null) for the exact
        /// rejection text, and otherwise (true, the first version in the returned JSON array).
        /// </summary>
        public async Task<Tuple<bool, APIVersion>> RedeemCodeAsync(string code)
        {
            using HttpClient httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(ServerAddress.Resolve("https://game-portal.example/" + Configuration.PersistentData.ReadFromFile().APISegmentType + "/"));
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            httpClient.DefaultRequestHeaders.Add("Verify", code);
            using WebClient webClient = new WebClient();
            webClient.Headers.Add("Verify", code);
            // ConfigureAwait(false) lets the rest of the method run off the UI thread; nothing
            // after this point touches controls.
            string json = await (await httpClient.GetAsync("downloads").ConfigureAwait(false)).Content.ReadAsStringAsync();
            if (json == "Incorrect verification key!")
                return new Tuple<bool, APIVersion>(false, null);
            else
            {
                return new Tuple<bool, APIVersion>(true, APIVersion.APIVersionFromJson(json)[0]);
            }
        }

        /// <summary>
        /// Drops "Viva ", deletes every lowercase v in what remains, then puts "Viva " back in
        /// front. Example: "Viva v0.8" becomes "v0.8", then "0.8", then "Viva 0.8"; "Viva Beta
        /// v1.2" becomes "Viva Beta 1.2".
        /// </summary>
        public string ConformVersionDirName(string name)
        {
            name = name.Replace("Viva ", string.Empty);
            name.Reverse();
            name = name.Replace("v", string.Empty);
            name.Reverse();
            name = name.Insert(0, "Viva ");
            return name;
        }

        /// <summary>
        /// Posts to the dlcount endpoint with a fixed key header and the version name without its
        /// "Viva Project " prefix, so "Viva Project 0.8" is sent as "0.8". The reply is not
        /// checked, but a network failure throws into the caller's catch, after the installed flags
        /// are already set.
        /// </summary>
        private async Task ReportDownloadAsync(string versionName)
        {
            HttpRequestMessage sendData = new HttpRequestMessage();
            sendData.Method = HttpMethod.Post;
            sendData.RequestUri = new Uri(ServerAddress.Resolve("https://game-portal.example/" + Configuration.PersistentData.ReadFromFile().APISegmentType + "/dlcount"));
            sendData.Headers.Add("key", "unknownsystem");
            sendData.Headers.Add("version", versionName.Replace("Viva Project ", ""));
            await _HttpClient.SendAsync(sendData);
        }

        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1, stepping through the suffixes,
        /// then prints one decimal. Math.Round on decimal rounds halves to even: 512 gives
        /// Round(0.5)=0 and prints 512.0Bytes, 600 gives Round(0.59)=1 and prints 0.6Kb, and 1536
        /// steps once to 1.5 and prints 1.5Kb.
        /// </summary>
        private string FormatSize(long bytes)
        {
            string[] Suffix = { "Bytes", "Kb", "Mb", "Gb", "Tb", "Pb" };
            int i = 0;
            decimal dValue = bytes;
            while (Math.Round(dValue / 1024) >= 1)
            {
                dValue /= 1024;
                i++;
            }
            return string.Format("{0:n1}{1}", dValue, Suffix[i]);
        }

        #endregion Public methods
    }
}
