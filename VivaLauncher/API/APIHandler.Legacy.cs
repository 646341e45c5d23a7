/*
 * Fetches the game's version list from the portal's downloads endpoint and keeps two local JSON
 * lists in step with it: released versions at DirInfo.AvailableVersionsDir and redeemed beta
 * versions at DirInfo.AvailableBetaDir. CheckForGameUpdatesAsync merges the server's release
 * entries into the versions file. InstallGameVersionAsync then downloads an entry's archive to the
 * temp folder, makes sure 7z.dll sits beside the executable, extracts into DirInfo.ExecutablesDir,
 * renames the extracted folders with ConformVersionDirName and marks the entry installed. Beta
 * codes pass through RedeemCodeAsync, AddRedeemedBeta, DownloadRedeemedBetaAsync (where the code
 * is the archive password) and CheckForNewBetaHotfixAsync. One HttpClient and one WebClient are
 * shared across all these calls, so headers and progress handlers set on them carry over from call
 * to call.
 */
using Newtonsoft.Json;
using SevenZip;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using VivaLauncher.API.Components;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net;

namespace VivaLauncher.API
{
    public class APIHandler
    {
        /// <summary>
        /// Shared client for the relative "/api/downloads" requests; the constructor gives it a
        /// base address and a User-Agent, and CheckForVersionRemovalsAsync temporarily rewrites its
        /// default headers.
        /// </summary>
        private HttpClient _HttpClient;
        /// <summary>
        /// Set by InstallGameVersionAsync to the controls it was last given.
        /// </summary>
        private Label _label;
        private ProgressBar _progressBar;
        /// <summary>
        /// Used for both archive downloads and 7z.dll downloads; a WebClient runs one operation at
        /// a time, so two downloads started together through it throw NotSupportedException.
        /// </summary>
        private WebClient _WebClient;
        private MainWindow MainWindow;
        /// <summary>
        /// Holds only the entries whose Type is "release", from the latest successful update check;
        /// it stays null until a check succeeds.
        /// </summary>
        public APIVersion[] AvaliableVersions { get; private set; }
        public AvailableGameVersion[] Versions;

        public APIHandler(MainWindow window)
        {
            _HttpClient = new HttpClient();
            _HttpClient.BaseAddress = new Uri("https://portal.example");
            _HttpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            _WebClient = new WebClient();
            MainWindow = window;
        }

        /// <summary>
        /// Puts the redeemed version and its code first in the beta file, so the newest redemption
        /// is always entry 0, which CheckForNewBetaHotfixAsync later reads; if the file is absent,
        /// it is created with that one entry. Finally the main window's selection box is reloaded.
        /// </summary>
        public async Task AddRedeemedBeta(APIVersion version, string code, MainWindow mainWindow)
        {
            if (File.Exists(DirInfo.AvailableBetaDir.Value))
            {
                List<AvailableGameVersion> beta = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(File.ReadAllText(DirInfo.AvailableBetaDir.Value));
                beta.Insert(0, new AvailableGameVersion(version, code));
                File.WriteAllText(DirInfo.AvailableBetaDir.Value, JsonConvert.SerializeObject(beta, Newtonsoft.Json.Formatting.Indented));
            }
            else
            {
                List<AvailableGameVersion> beta = new List<AvailableGameVersion>();
                beta.Add(new AvailableGameVersion(version, code));
                beta.Reverse();
                File.WriteAllText(DirInfo.AvailableBetaDir.Value, JsonConvert.SerializeObject(beta, Newtonsoft.Json.Formatting.Indented));
            }
            mainWindow.RefreshSelectionBoxVersions();
        }

        /// <summary>
        /// Blocking variant: it waits on .Result, so a call from the UI thread freezes it until the
        /// request ends. Unlike the async variant, a parse failure reaches the caller, and a newly
        /// created file keeps the server's order. Example: server entries typed release, beta,
        /// release give AvaliableVersions the two release entries in server order.
        /// </summary>
        public APIVersion[] CheckForGameUpdates()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                // Goes through the shared _HttpClient, so the base address and User-Agent apply.
                string json = _HttpClient.GetAsync("/api/downloads").Result.Content.ReadAsStringAsync().Result;
                try
                {
                    APIVersion[] versions = APIVersion.APIVersionFromJson(json);
                    List<APIVersion> avaliableReleaseVersions = new List<APIVersion>();
                    for (int i = 0; i < versions.Length; i++)
                    {
                        // Exact, case-sensitive match, so an entry typed "Release" is dropped.
                        if (versions[i].Type == "release")
                        {
                            avaliableReleaseVersions.Add(versions[i]);
                        }
                    }
                    AvaliableVersions = avaliableReleaseVersions.ToArray();
                }
                catch (Exception)
                {
                    throw;
                }
                try
                {
                    // Merge path: existing entries and their install state are kept, and only
                    // release names missing from the file are appended. Example: file A,B plus
                    // server releases B,C gives A,B,C.
                    if (File.Exists(DirInfo.AvailableVersionsDir.Value))
                    {
                        AvailableGameVersion[] versions = JsonConvert.DeserializeObject<AvailableGameVersion[]>(File.ReadAllText(DirInfo.AvailableVersionsDir.Value));
                        List<AvailableGameVersion> availableBetaGameVersions = new List<AvailableGameVersion>();
                        for (int i = 0; i < AvaliableVersions.Length; i++)
                        {
                            AvailableGameVersion newVersion = new AvailableGameVersion(AvaliableVersions[i]);
                            // Matches on VersionName alone, so an existing name keeps its stored
                            // URI and ladders even if the server has changed them.
                            if (versions.Where(item => item.VersionName == newVersion.VersionName).FirstOrDefault() == null)
                            {
                                availableBetaGameVersions.Add(newVersion);
                            }
                        }
                        // Rewrites the file only when at least one new name was found.
                        if (availableBetaGameVersions.Count > 0)
                        {
                            List<AvailableGameVersion> newList = new List<AvailableGameVersion>(versions);
                            newList.AddRange(availableBetaGameVersions);
                            File.WriteAllText(DirInfo.AvailableVersionsDir.Value, JsonConvert.SerializeObject(newList.ToArray(), Newtonsoft.Json.Formatting.Indented));
                        }
                    }
                    else
                    {
                        List<AvailableGameVersion> availableBetaGameVersions = new List<AvailableGameVersion>();
                        for (int i = 0; i < AvaliableVersions.Length; i++)
                        {
                            availableBetaGameVersions.Add(new AvailableGameVersion(AvaliableVersions[i]));
                        }
                        File.WriteAllText(DirInfo.AvailableVersionsDir.Value, JsonConvert.SerializeObject(availableBetaGameVersions.ToArray(), Newtonsoft.Json.Formatting.Indented));
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                return AvaliableVersions;
            }
        }

        /// <summary>
        /// Same merge as CheckForGameUpdates. Here a JSON parse failure shows a modal ErrorWindow
        /// and returns the previous AvaliableVersions, which is null if no check has succeeded yet.
        /// HTTP errors from the request are outside the try and reach the caller.
        /// </summary>
        public async Task<APIVersion[]> CheckForGameUpdatesAsync()
        {
            string json = await (await _HttpClient.GetAsync("/api/downloads")).Content.ReadAsStringAsync();
            try
            {
                APIVersion[] versions = APIVersion.APIVersionFromJson(json);
                List<APIVersion> avaliableReleaseVersions = new List<APIVersion>();
                for (int i = 0; i < versions.Length; i++)
                {
                    if (versions[i].Type == "release")
                    {
                        avaliableReleaseVersions.Add(versions[i]);
                    }
                }
                AvaliableVersions = avaliableReleaseVersions.ToArray();
            }
            catch (Exception e)
            {
                ErrorWindow errorWindow = new ErrorWindow(e);
                errorWindow.ShowDialog();
                return AvaliableVersions;
            }
            try
            {
                if (File.Exists(DirInfo.AvailableVersionsDir.Value))
                {
                    AvailableGameVersion[] versions = JsonConvert.DeserializeObject<AvailableGameVersion[]>(File.ReadAllText(DirInfo.AvailableVersionsDir.Value));
                    List<AvailableGameVersion> availableBetaGameVersions = new List<AvailableGameVersion>();
                    for (int i = 0; i < AvaliableVersions.Length; i++)
                    {
                        AvailableGameVersion newVersion = new AvailableGameVersion(AvaliableVersions[i]);
                        // Name-only match, as in the blocking variant: an entry already in the
                        // file is never replaced.
                        if (versions.Where(item => item.VersionName == newVersion.VersionName).FirstOrDefault() == null)
                        {
                            availableBetaGameVersions.Add(newVersion);
                        }
                    }
                    if (availableBetaGameVersions.Count > 0)
                    {
                        List<AvailableGameVersion> newList = new List<AvailableGameVersion>(versions);
                        newList.AddRange(availableBetaGameVersions);
                        File.WriteAllText(DirInfo.AvailableVersionsDir.Value, JsonConvert.SerializeObject(newList.ToArray(), Newtonsoft.Json.Formatting.Indented));
                    }
                }
                else
                {
                    List<AvailableGameVersion> availableBetaGameVersions = new List<AvailableGameVersion>();
                    for (int i = 0; i < AvaliableVersions.Length; i++)
                    {
                        availableBetaGameVersions.Add(new AvailableGameVersion(AvaliableVersions[i]));
                    }
                    // The first-run file is written in reverse server order, e.g. server A,B,C is
                    // stored as C,B,A. Later merges append new names at the end instead.
                    availableBetaGameVersions.Reverse();
                    File.WriteAllText(DirInfo.AvailableVersionsDir.Value, JsonConvert.SerializeObject(availableBetaGameVersions.ToArray(), Newtonsoft.Json.Formatting.Indented));
                }
            }
            catch (Exception)
            {
                throw;
            }

            return AvaliableVersions;
        }

        /// <summary>
        /// Checks a beta code by sending it in a Verify header. The result is false only when the
        /// body is exactly the rejection message; any other body counts as a pass, error pages
        /// included.
        /// </summary>
        public async Task<bool> CheckForVersionRemovalsAsync(string code)
        {
            // Clearing the headers removes the User-Agent too, so it is added back after Verify.
            _HttpClient.DefaultRequestHeaders.Clear();
            _HttpClient.DefaultRequestHeaders.Add("Verify", code);
            _HttpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            string json = await (await _HttpClient.GetAsync("/api/downloads")).Content.ReadAsStringAsync();
            // Puts the shared client back to User-Agent only for later requests; if GetAsync
            // throws, this line is skipped and Verify stays on the client.
            _HttpClient.DefaultRequestHeaders.Remove("Verify");
            if (json == "Incorrect verification key!" )
            {
                return false;
            } else
            {
                return true;
            }
        }

        /// <summary>
        /// Works depth-first: files first, then each subdirectory through recursion, so the final
        /// non-recursive Directory.Delete only ever sees an empty directory.
        /// </summary>
        public void DeleteDirectory(string target_dir)
        {
            //Recursively delete all files on the directory and its sub directories
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                // Clearing attributes removes ReadOnly, which would otherwise make File.Delete
                // throw UnauthorizedAccessException.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                this.DeleteDirectory(dir);
            }

            //Delete the now empty directory
            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Downloads a beta archive to the temp folder as VersionName + ".rar" and extracts it with
        /// the code as password. It then marks the matching entry in the beta file as installed. It
        /// does not rename the extracted folders the way InstallGameVersionAsync does. Download
        /// errors reach the caller; extraction and bookkeeping errors open a non-modal ErrorWindow,
        /// and in that case the progress bar stays visible.
        /// </summary>
        public async Task DownloadRedeemedBetaAsync(AvailableGameVersion version, string code, MainWindow mainWindow)
        {
            mainWindow.MainProgressBar.Visibility = Visibility.Visible;
            mainWindow.MainProgressBarLabel.Visibility = Visibility.Visible;
            DownloadProgressChangedEventHandler progressChanged = (s, e) =>
            {
                // Maximum is set on every event because the total is only known once the response
                // starts. WebClient reports -1 when the server sends no length.
                mainWindow.MainProgressBar.Maximum = e.TotalBytesToReceive;
                mainWindow.MainProgressBar.Value = e.BytesReceived;
                mainWindow.MainProgressBarLabel.Content = $"{FormatSize(e.BytesReceived)}/{FormatSize(e.TotalBytesToReceive)} ({e.ProgressPercentage}%)";
            };
            _WebClient.DownloadProgressChanged += progressChanged;
            // GetTempPath ends with a separator, so plain concatenation forms a valid file path.
            await _WebClient.DownloadFileTaskAsync(version.DirectDownloadUri, Path.GetTempPath() + version.VersionName + ".rar");
            // The handler is detached before the 7z.dll download, so that file's progress never
            // reaches the bar.
            _WebClient.DownloadProgressChanged -= progressChanged;
            using (var stream = File.OpenRead(Path.GetTempPath() + version.VersionName + ".rar"))
            {
                // CodeBase is a file URI; UriBuilder.Path gives its escaped path, and unescaping
                // turns e.g. %20 back into spaces to yield the executable's file path.
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                // The DLL path comes from swapping the file name in the executable path. Replace
                // is case-sensitive, so this relies on the executable being named exactly
                // VivaLauncher.exe.
                if (!File.Exists(path.Replace("VivaLauncher.exe", "7z.dll")))
                {
                    await _WebClient.DownloadFileTaskAsync(new Uri("https://files.example/updates/7z.dll"), path.Replace("VivaLauncher.exe", "7z.dll"));
                }
                // Must run before any SevenZipExtractor is created, or the wrapper cannot find the
                // native library.
                SevenZipBase.SetLibraryPath(path.Replace("VivaLauncher.exe", "7z.dll"));

                void extract()
                {
                    // Rewinds the stream so extraction reads the archive from its first byte.
                    stream.Position = 0;
                    using (var extractor = new SevenZipExtractor(stream, code))
                    {
                        extractor.ExtractArchive(DirInfo.ExecutablesDir.Value);
                    }
                    AvailableGameVersion[] versions = JsonConvert.DeserializeObject<AvailableGameVersion[]>(File.ReadAllText(DirInfo.AvailableBetaDir.Value));
                    // Looks the entry up by name; if none is found, the throw below lands in the
                    // catch and opens the error window.
                    AvailableGameVersion selectedVersion = versions.Where(item => item.VersionName == version.VersionName).FirstOrDefault();
                    if (selectedVersion == null)
                    {
                        throw new Exception("Could not find matching database version - selectedVersion was null");
                    }
                    List<AvailableGameVersion> newList = new List<AvailableGameVersion>(versions);
                    // The entry is removed and put back at the same index, so the file's order is
                    // unchanged after the write.
                    int index = newList.IndexOf(selectedVersion);
                    newList.RemoveAt(index);
                    selectedVersion.IsInstalled = true;
                    // Built from roaming AppData plus the conformed name, e.g. "Viva Project v1.2"
                    // gives ...\VivaLauncher\Game\Viva Project 1.2\vivaproject.exe.
                    selectedVersion.LocalExePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Game\\" + ConformVersionDirName(selectedVersion.VersionName) + "\\vivaproject.exe";
                    newList.Insert(index, selectedVersion);
                    File.WriteAllText(DirInfo.AvailableBetaDir.Value, JsonConvert.SerializeObject(newList, Newtonsoft.Json.Formatting.Indented));
                    // The open handle must be released before the temp archive can be deleted on
                    // Windows; the enclosing using disposes it again, which has no further effect.
                    stream.Dispose();
                    File.Delete(Path.GetTempPath() + version.VersionName + ".rar");
                    mainWindow.MainProgressBar.Visibility = Visibility.Hidden;
                    mainWindow.MainProgressBarLabel.Visibility = Visibility.Hidden;
                }
                try
                {
                    extract();
                    await Task.Delay(1000);
                }
                catch (Exception e)
                {
                    ErrorWindow err = new ErrorWindow(e);
                    err.Show();
                }
            }
        }

        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1. Math.Round rounds half to
        /// even, so a step happens only when size exceeds 512. Examples: 1536 gives "1.5Kb", 600
        /// gives "0.6Kb", 300 gives "300.0Bytes", and -1 (unknown total) gives "-1.0Bytes". The n1
        /// format uses the current culture's separators.
        /// </summary>
        public string FormatSize(long bytes)
        {
            var scales = new[] { "Bytes", "Kb", "Mb", "Gb", "Tb", "Pb" };
            var magnitude = 0;
            var size = (decimal)bytes;
            while (Math.Round(size / 1024) >= 1)
            {
                size = size / 1024;
                magnitude++;
            }
            return $"{size:n1}{scales[magnitude]}";
        }

        /// <summary>
        /// Downloads a release archive and extracts it without a password. It normalizes every
        /// "viva project" folder in ExecutablesDir and marks the entry installed in the versions
        /// file. Only the label is made visible here, so the caller shows the bar. Download errors
        /// reach the caller; later errors open an ErrorWindow. The label is hidden at the end on
        /// both success and a caught failure.
        /// </summary>
        public async Task InstallGameVersionAsync(AvailableGameVersion version, ProgressBar bar, System.Windows.Controls.Label label)
        {
            _label = label;
            _progressBar = bar;
            label.Visibility = Visibility.Visible;
            DownloadProgressChangedEventHandler progressChanged = (s, e) =>
            {
                bar.Maximum = e.TotalBytesToReceive;
                bar.Value = e.BytesReceived;
                label.Content = $"{FormatSize(e.BytesReceived)}/{FormatSize(e.TotalBytesToReceive)} ({e.ProgressPercentage}%)";
            };
            _WebClient.DownloadProgressChanged += progressChanged;
            await _WebClient.DownloadFileTaskAsync(version.DirectDownloadUri, Path.GetTempPath() + version.VersionName + ".rar");
            _WebClient.DownloadProgressChanged -= progressChanged;
            // Shown once the download completes, before the 7z.dll check and the extraction.
            label.Content = "Extracting: ....";
            using (var stream = File.OpenRead(Path.GetTempPath() + version.VersionName + ".rar"))
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                if (!File.Exists(path.Replace("VivaLauncher.exe", "7z.dll")))
                {
                    await _WebClient.DownloadFileTaskAsync(new Uri("https://files.example/updates/7z.dll"), path.Replace("VivaLauncher.exe", "7z.dll"));
                }
                SevenZipBase.SetLibraryPath(path.Replace("VivaLauncher.exe", "7z.dll"));

                try
                {
                    using (var extractor = new SevenZipExtractor(stream))
                    {
                        extractor.ExtractArchive(DirInfo.ExecutablesDir.Value);
                    }
                    // Checks every matching folder in ExecutablesDir, not only the one just
                    // extracted; ToLower makes the "viva project" test case-insensitive.
                    string[] dirs = Directory.GetDirectories(DirInfo.ExecutablesDir.Value);
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        if (dirs[i].ToLower().Contains("viva project"))
                        {
                            string dirName = dirs[i];
                            // Remove(0, len + 1) strips the ExecutablesDir prefix and its
                            // backslash, leaving the bare folder name. Only names that change are
                            // moved, e.g. "Viva Project v1.2" becomes "Viva Project 1.2".
                            // Directory.Move throws if the target already exists, and the catch
                            // below handles that.
                            if (dirs[i].Remove(0, DirInfo.ExecutablesDir.Value.Length + 1) != ConformVersionDirName(dirName.Remove(0, DirInfo.ExecutablesDir.Value.Length + 1)))
                            {
                                Directory.Move(dirs[i], DirInfo.ExecutablesDir.Value + "\\" + ConformVersionDirName(dirName.Remove(0, DirInfo.ExecutablesDir.Value.Length + 1)));
                            }
                        }
                    }
                    // The entry must already be in the versions file, normally put there by an
                    // update check, or the throw below fires.
                    AvailableGameVersion[] versions = JsonConvert.DeserializeObject<AvailableGameVersion[]>(File.ReadAllText(DirInfo.AvailableVersionsDir.Value));
                    AvailableGameVersion selectedVersion = versions.Where(item => item.VersionName == version.VersionName).FirstOrDefault();
                    if (selectedVersion == null)
                    {
                        throw new Exception("Could not find matching database version - selectedVersion was null");
                    }
                    List<AvailableGameVersion> newList = new List<AvailableGameVersion>(versions);
                    int index = newList.IndexOf(selectedVersion);
                    newList.RemoveAt(index);
                    selectedVersion.IsInstalled = true;
                    selectedVersion.LocalExePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Game\\" + ConformVersionDirName(selectedVersion.VersionName) + "\\vivaproject.exe";
                    newList.Insert(index, selectedVersion);
                    File.WriteAllText(DirInfo.AvailableVersionsDir.Value, JsonConvert.SerializeObject(newList, Newtonsoft.Json.Formatting.Indented));
                    stream.Dispose();
                    File.Delete(Path.GetTempPath() + version.VersionName + ".rar");
                    await Task.Delay(1000);
                    label.Content = "Ready";
                    bar.Visibility = Visibility.Hidden;
                    label.Visibility = Visibility.Hidden;
                }
                catch (Exception e)
                {
                    ErrorWindow err = new ErrorWindow(e);
                    err.Show();
                    label.Visibility = Visibility.Hidden;
                }
            };
            // Runs after both the success path and the catch, so the label ends up hidden either
            // way.
            label.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Beta Codes
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<Tuple<bool, APIVersion>> RedeemCodeAsync(string code)
        {
            using HttpClient httpClient = new HttpClient();
            // A fresh client per call keeps the Verify header off the shared _HttpClient.
            httpClient.BaseAddress = new Uri("https://portal.example");
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Vivalauncher");
            httpClient.DefaultRequestHeaders.Add("Verify", code);
            using WebClient webClient = new WebClient();
            webClient.Headers.Add("Verify", code);
            // ConfigureAwait(false) means the code after these awaits, in this method and in
            // CheckForNewBetaHotfixAsync, can run on a pool thread, so it must not touch WPF
            // controls.
            string json = await (await httpClient.GetAsync("/api/downloads").ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);
            if (json == "Incorrect verification key!")
            {
                return new Tuple<bool, APIVersion>(false, null);
            }
            // The first array element is taken as the redeemed version; an empty array throws
            // IndexOutOfRangeException.
            return new Tuple<bool, APIVersion>(true, APIVersion.APIVersionFromJson(json)[0]);
        }

        /// <summary>
        /// Re-redeems only the first beta entry's stored code. If the server's HotfixLadder is
        /// higher, the new value is written to every beta entry with that name and the server
        /// version is returned. Example: stored 2 and server 3 updates the file to 3 and returns
        /// true. An equal or lower value, a rejected code or empty input all return (false, null).
        /// </summary>
        public async Task<Tuple<bool, APIVersion>> CheckForNewBetaHotfixAsync(IEnumerable<AvailableGameVersion> IEversion)
        {
            AvailableGameVersion version;
            try
            {
                // First throws InvalidOperationException on an empty sequence; catching it turns
                // "no betas" into a plain false result.
                version = IEversion.First();
            } catch (InvalidOperationException)
            {
                return new Tuple<bool, APIVersion>(false, null);
            }

            Tuple<bool, APIVersion> response = await RedeemCodeAsync(version.Code).ConfigureAwait(false);
            if (response.Item1 == true)
            {
                if (response.Item2.HotfixLadder > version.HotfixLadder)
                {
                    List<AvailableGameVersion> availableVersions = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(File.ReadAllText(DirInfo.AvailableBetaDir.Value));
                    // Every entry sharing the name is updated, not just the first one.
                    availableVersions.Where(item => item.VersionName == version.VersionName).ToList().ForEach(item => item.HotfixLadder = response.Item2.HotfixLadder);
                    File.WriteAllText(DirInfo.AvailableBetaDir.Value, JsonConvert.SerializeObject(availableVersions, Newtonsoft.Json.Formatting.Indented));
                }
                else
                {
                    return new Tuple<bool, APIVersion>(false, null);
                }
            }
            else
            {
                return new Tuple<bool, APIVersion>(false, null);
            }
            return new Tuple<bool, APIVersion>(true, response.Item2);
        }

        public async void ApplyBetaHotfixAsync(APIVersion version)
        {
            List<AvailableGameVersion> availableVersions = JsonConvert.DeserializeObject<List<AvailableGameVersion>>(File.ReadAllText(DirInfo.AvailableBetaDir.Value));
            // First throws InvalidOperationException when no beta entry has this name.
            AvailableGameVersion oldVersion = availableVersions.Where(item => item.VersionName == version.VersionName).First();
            availableVersions.Remove(oldVersion);
            oldVersion.HotfixLadder = version.HotfixLadder;
        }

        /// <summary>
        /// Drops "Viva Project ", removes every lowercase v, then adds the prefix back. Examples:
        /// "Viva Project v1.2" gives "Viva Project 1.2", and "Viva Project v1.2dev" gives "Viva
        /// Project 1.2de". Both Replace calls are case-sensitive.
        /// </summary>
        public string ConformVersionDirName(string name)
        {
            name = name.Replace("Viva Project ", string.Empty);
            name.Reverse();
            name = name.Replace("v", string.Empty);
            name.Reverse();
            name = name.Insert(0, "Viva Project ");
            return name;
        }
    }
}
