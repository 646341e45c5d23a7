/*
 * Holds a game version's name and local executable path for Json.NET; the private JsonConstructor
 * lets deserialization build it, and ToString returns only the name, so the object shows as that
 * name wherever it is turned to text.
 */
using Newtonsoft.Json;

namespace VivaLauncher
{
    public class InstalledGameVersion
    {
        [JsonProperty]
        public string VersionName { get; set; }

        [JsonProperty]
        public string LocalExePath { get; set; }

        [JsonConstructor]
        private InstalledGameVersion()
        {

        }

        public InstalledGameVersion(string versionName, string localExePath)
        {
            VersionName = versionName;
            LocalExePath = localExePath;
        }

        public override string ToString()
        {
            return VersionName;
        }
    }
}
