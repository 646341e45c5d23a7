/*
 * Builds the file paths the launcher uses under the user's roaming AppData folder, each wrapped in
 * a DirInfo whose private constructor means instances come only from these static properties.
 * Every property builds a new instance on each access instead of caching one.
 */
using System;

namespace VivaLauncher
{
    class DirInfo
    {
        private DirInfo(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public static DirInfo PersistentDir =>
            new DirInfo($"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\VivaLauncher\\Resources\\Persistent.json");

        public static DirInfo AvailableVersionsDir =>
            new DirInfo($"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\VivaLauncher\\Resources\\AvailableVersions.json");

        public static DirInfo AppdataDir =>
            new DirInfo($"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\VivaLauncher");

        public static DirInfo ExecutablesDir
        {
            get
            {
                // The saved settings are read again on every access, so a changed install
                // directory applies at once; a null directory falls back to the Game folder under
                // AppData.
                string p = Configuration.PersistentData.ReadFromFile().GameInstallDirectory;
                if (p == null)
                {
                    return new DirInfo(
                        $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\VivaLauncher\\Game");
                }
                else
                {
                    return new DirInfo(p);
                }
            }
        }

        public static DirInfo AvailableBetaDir =>
            new DirInfo($"{AppdataDir.Value}\\Resources\\RedeemedBetaVersions.json");

    }
}
