/*
 * Describes one game version the launcher can offer, either copied from an APIVersion returned by
 * the server or read back from saved JSON lists such as the redeemed-beta file. Each APIVersion
 * constructor copies the version fields, then decides installation state from whether a folder
 * named after VersionName exists under the roaming application-data VivaLauncher\Game directory.
 * ToString returns VersionName, which is the text the main window's drop-down shows and matches
 * selections against.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using VivaLauncher.API.Components;

namespace VivaLauncher
{
    public class AvailableGameVersion
    {
        private string _versionName;
        private long _versionLadder;
        private long _hotfixLadder;
        private bool _isInstalled;
        private string _localExePath;
        private Uri _directDownloadPath;
        private string _code;
        private string _type;

        public string VersionName { get => _versionName; set => _versionName = value; }

        public long VersionLadder { get => _versionLadder; set => _versionLadder = value; }

        public long HotfixLadder { get => _hotfixLadder; set => _hotfixLadder = value; }

        public bool IsInstalled { get => _isInstalled; set => _isInstalled = value; }

        public string LocalExePath { get => _localExePath; set => _localExePath = value; }

        public Uri DirectDownloadUri { get => _directDownloadPath; set => _directDownloadPath = value; }

        public string Type { get => _type; set => _type = value; }

        public string Code { get => _code; set => _code = value; }

        /// <summary>
        /// Parameterless so Newtonsoft.Json can create instances and fill them through the public
        /// setters when reading saved version lists.
        /// </summary>
        [JsonConstructor]
        public AvailableGameVersion()
        {
            
        }

        /// <summary>
        /// Leaves Code null; only the overload taking a code sets it. Installation is judged by the
        /// folder alone, so an existing but empty folder still gives IsInstalled true with a
        /// LocalExePath whose file may be absent, and a missing folder leaves LocalExePath null.
        /// </summary>
        public AvailableGameVersion(APIVersion version)
        {
            VersionName = version.VersionName;
            VersionLadder = version.VersionLadder;
            HotfixLadder = version.HotfixLadder;
            DirectDownloadUri = version.DirectDownloadUri;
            Type = version.Type;

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var gameDir = $"{appData}\\VivaLauncher\\Game\\{VersionName}";

            if (Directory.Exists(gameDir))
            {
                IsInstalled = true;
                LocalExePath = $"{appData}\\VivaLauncher\\Game\\{VersionName}\\vivaproject.exe";
            }
            else
            {
                IsInstalled = false;
            }
        }

        /// <summary>
        /// Same as the other APIVersion constructor but also stores the redeemed code, which the
        /// main window later passes to the API for removal checks and beta downloads.
        /// </summary>
        public AvailableGameVersion(APIVersion version, string code)
        {
            VersionName = version.VersionName;
            VersionLadder = version.VersionLadder;
            HotfixLadder = version.HotfixLadder;
            DirectDownloadUri = version.DirectDownloadUri;
            Type = version.Type;
            Code = code;

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var gameDir = $"{appData}\\VivaLauncher\\Game\\{VersionName}";

            if (Directory.Exists(gameDir))
            {
                IsInstalled = true;
                LocalExePath = $"{appData}\\VivaLauncher\\Game\\{VersionName}\\vivaproject.exe";
            }
            else
            {
                IsInstalled = false;
            }
        }

        public override string ToString()
        {
            return VersionName;
        }

    }
}
