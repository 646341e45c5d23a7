// Stand-in for Squirrel.Windows (not served): the UpdateManager members and update types that the
// launcher calls. It reads the feed's RELEASES list ("SHA1 name-version-full.nupkg size" per line),
// keeps the releases newer than the running launcher, downloads them into <root>\packages (checking
// their SHA1) and unpacks the newest one into <root>\app-<version>, <root> being the folder above
// the running launcher's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Squirrel
{
    /// <summary>
    /// The update flow runs CheckForUpdate, then DownloadReleases, then ApplyReleases, and
    /// UpdateApp chains all three; the packages folder under the root is where downloads are
    /// written and where ApplyReleases reads them back.
    /// </summary>
    public enum UpdaterIntention { Install, Update }

    public class ReleaseEntry
    {
        public string SHA1 { get; private set; }
        public string Filename { get; private set; }
        public long Filesize { get; private set; }
        public Version Version { get; private set; }
        public string EntryAsString => $"{SHA1} {Filename} {Filesize}";

        public static ReleaseEntry ParseReleaseEntry(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Only full packages parse, so a name not ending in -full throws here, whereas
            // Squirrel.Windows also reads delta package entries.
            if (parts.Length != 3) throw new FormatException("Invalid release entry: " + line);
            string[] nameParts = Path.GetFileNameWithoutExtension(parts[1]).Split('-');
            if (nameParts.Length < 3 || nameParts[nameParts.Length - 1] != "full")
                throw new FormatException("Invalid package name: " + parts[1]);
            return new ReleaseEntry
            {
                SHA1 = parts[0],
                Filename = parts[1],
                Filesize = long.Parse(parts[2]),
                Version = Version.Parse(nameParts[nameParts.Length - 2]),
            };
        }
    }

    public class UpdateInfo
    {
        public Version CurrentVersion { get; set; }
        public List<ReleaseEntry> ReleasesToApply { get; set; } = new List<ReleaseEntry>();
    }

    public sealed class UpdateManager : IDisposable
    {
        private readonly string updateUrlOrPath;
        private readonly HttpClient client = new HttpClient();
        private readonly string rootDirectory;

        public UpdateManager(string urlOrPath)
        {
            updateUrlOrPath = urlOrPath.TrimEnd('/', '\\');
            rootDirectory = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        }

        private string PackagesDirectory => Path.Combine(rootDirectory, "packages");

        private static Version CurrentVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;

        private bool IsRemote => updateUrlOrPath.StartsWith("http://") || updateUrlOrPath.StartsWith("https://");

        private async Task<byte[]> FetchAsync(string fileName) => IsRemote
            ? await client.GetByteArrayAsync(updateUrlOrPath + "/" + fileName)
            : File.ReadAllBytes(Path.Combine(updateUrlOrPath, fileName));

        /// <summary>
        /// ignoreDeltaUpdates is ignored and progress is reported once, at 100, whereas
        /// Squirrel.Windows uses the flag to skip delta packages and reports progress as it goes.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null,
            UpdaterIntention intention = UpdaterIntention.Update)
        {
            string releases = System.Text.Encoding.UTF8.GetString(await FetchAsync("RELEASES"));
            Version current = CurrentVersion;
            var info = new UpdateInfo { CurrentVersion = current };
            info.ReleasesToApply = releases.Split('\n')
                .Where(line => line.Trim().Length > 0)
                .Select(ReleaseEntry.ParseReleaseEntry)
                .Where(entry => intention == UpdaterIntention.Install || entry.Version > current)
                .OrderBy(entry => entry.Version)
                .ToList();
            progress?.Invoke(100);
            return info;
        }

        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null)
        {
            Directory.CreateDirectory(PackagesDirectory);
            List<ReleaseEntry> releases = releasesToDownload.ToList();
            for (int i = 0; i < releases.Count; i++)
            {
                byte[] package = await FetchAsync(releases[i].Filename);
                string sha1;
                using (var hash = System.Security.Cryptography.SHA1.Create())
                    sha1 = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "");
                if (!string.Equals(sha1, releases[i].SHA1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Checksum mismatch for " + releases[i].Filename);
                File.WriteAllBytes(Path.Combine(PackagesDirectory, releases[i].Filename), package);
                progress?.Invoke((i + 1) * 100 / releases.Count);
            }
        }

        public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            ReleaseEntry latest = updateInfo.ReleasesToApply.OrderBy(entry => entry.Version).LastOrDefault();
            if (latest == null) return Task.FromResult<string>(null);
            string target = Path.Combine(rootDirectory, "app-" + latest.Version);
            using (ZipArchive package = ZipFile.OpenRead(Path.Combine(PackagesDirectory, latest.Filename)))
            {
                List<ZipArchiveEntry> files = package.Entries.Where(entry => entry.Name.Length > 0).ToList();
                bool hasLib = files.Any(entry => entry.FullName.StartsWith("lib/"));
                foreach (ZipArchiveEntry entry in files.Where(entry => !hasLib || entry.FullName.StartsWith("lib/")))
                {
                    string relative = hasLib ? string.Join("/", entry.FullName.Split('/').Skip(2)) : entry.FullName;
                    string destination = Path.GetFullPath(Path.Combine(target, relative));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                }
            }
            progress?.Invoke(100);
            return Task.FromResult(target);
        }

        public async Task<ReleaseEntry> UpdateApp(Action<int> progress = null)
        {
            UpdateInfo updateInfo = await CheckForUpdate(false, null, UpdaterIntention.Update);
            if (!updateInfo.ReleasesToApply.Any()) return null;
            await DownloadReleases(updateInfo.ReleasesToApply);
            await ApplyReleases(updateInfo, progress);
            return updateInfo.ReleasesToApply.Last();
        }

        public void Dispose() => client.Dispose();
    }
}
