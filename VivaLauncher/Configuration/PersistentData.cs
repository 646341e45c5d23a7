/*
 * Holds the launcher's settings and keeps them in a JSON file at DirInfo.PersistentDir. Every
 * persisted property except ConfigVersion writes the whole object to that file from its setter. As
 * a result, constructors, object initializers and deserialization all rewrite the file once for
 * each property they set. ReadFromFile is the entry point: it deserializes the file when present,
 * and otherwise creates, saves and returns defaults.
 */
using Newtonsoft.Json;
using System;
using System.Net.NetworkInformation;

namespace VivaLauncher.Configuration
{
    public class PersistentData
    {
        #region Private members

        /// <summary>
        /// Default install folder under the user's roaming AppData; the parameterless constructor
        /// uses it, but the fresh defaults in ReadFromFile replace it with DirInfo.ExecutablesDir.
        /// </summary>
        private string _DefaultInstallDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VivaLauncher\Game";
        private string aPISegmentType;
        private int configVersion;
        private string gameInstallDirectory;
        private bool gameUpdateChecks;
        private bool isFirstStart;
        private bool launcherUpdateChecks;
        private bool removeDepreciatedBetas;
        private string selectedVersionOnStartup;

        #endregion Private members

        #region Public members

        [JsonProperty]
        public string APISegmentType
        {
            // An empty or whitespace value is replaced by "api" through the setter, so merely
            // reading the property can write the file; the value becomes the path segment in every
            // API address built from it.
            get
            {
                if (string.IsNullOrEmpty(aPISegmentType) || string.IsNullOrWhiteSpace(aPISegmentType))
                {
                    APISegmentType = "api";
                    return "api";
                }
                return aPISegmentType;
            }
            set { aPISegmentType = value; SaveDataToFile(); }
        }

        [JsonProperty]
        public int ConfigVersion { get => configVersion; set => configVersion = value; }

        [JsonProperty]
        public string GameInstallDirectory
        {
            get => gameInstallDirectory;
            set
            {
                gameInstallDirectory = value;
                SaveDataToFile();
            }
        }

        [JsonProperty]
        public bool GameUpdateChecks
        {
            get => gameUpdateChecks;
            set { gameUpdateChecks = value; SaveDataToFile(); }
        }

        [JsonProperty]
        public bool IsFirstStart
        {
            get => isFirstStart;
            set
            {
                isFirstStart = value;
                SaveDataToFile();
            }
        }

        [JsonProperty]
        public bool LauncherUpdateChecks
        {
            get => launcherUpdateChecks;
            set
            {
                launcherUpdateChecks = value;
                SaveDataToFile();
            }
        }

        [JsonProperty]
        public bool RemoveDepreciatedBetas
        {
            get => removeDepreciatedBetas; set
            {
                removeDepreciatedBetas = value;
                SaveDataToFile();
            }
        }

        [JsonProperty]
        public string SelectedVersionOnStartup
        {
            get => selectedVersionOnStartup; set
            {
                selectedVersionOnStartup = value;
                SaveDataToFile();
            }
        }

        #endregion Public members

        #region Constructors

        /// <summary>
        /// Json.NET runs this constructor before filling properties from the file. Its defaults are
        /// therefore written to the file first and then overwritten property by property as the
        /// JSON is read. Properties missing from the JSON keep these defaults.
        /// </summary>
        [JsonConstructor]
        public PersistentData()
        {
            ConfigVersion = 1;
            IsFirstStart = true;
            GameUpdateChecks = true;
            LauncherUpdateChecks = true;
            SelectedVersionOnStartup = String.Empty;
            GameInstallDirectory = _DefaultInstallDirectory;
            RemoveDepreciatedBetas = true;
        }

        /// <summary>
        /// Sets the same properties with caller values, so it too writes the file for each one;
        /// APISegmentType defaults to "api".
        /// </summary>
        public PersistentData(bool isFirstStart, bool gameUpdateChecks, bool launcherUpdateChecks, bool removeDepreciatedBetas, string selectedVersionOnStartup, string gameInstallDirectory, string apiseg = "api")
        {
            ConfigVersion = 1;
            IsFirstStart = isFirstStart;
            GameUpdateChecks = gameUpdateChecks;
            LauncherUpdateChecks = launcherUpdateChecks;
            SelectedVersionOnStartup = selectedVersionOnStartup;
            GameInstallDirectory = gameInstallDirectory;
            RemoveDepreciatedBetas = removeDepreciatedBetas;
            APISegmentType = apiseg;
        }

        #endregion Constructors

        #region Public methods

        public static PersistentData ReadFromFile()
        {
            // When no directory exists at the settings path, the parent of that path is created so
            // the file can be written.
            if (!System.IO.Directory.Exists(DirInfo.PersistentDir.Value))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DirInfo.PersistentDir.Value));

            if (System.IO.File.Exists(DirInfo.PersistentDir.Value))
            {
                return ReadFromJson(System.IO.File.ReadAllText(DirInfo.PersistentDir.Value));
            }
            else
            {
                // The initializer runs after the constructor, so the file is written several times
                // before the explicit save below; the install directory here is
                // DirInfo.ExecutablesDir, not the AppData default.
                PersistentData persistentData = new PersistentData()
                {
                    GameUpdateChecks = true,
                    GameInstallDirectory = DirInfo.ExecutablesDir.Value,
                    IsFirstStart = true,
                    LauncherUpdateChecks = true,
                    SelectedVersionOnStartup = string.Empty
                };
                persistentData.SaveDataToFile();
                return persistentData;
            }
        }

        public static PersistentData ReadFromJson(string input)
        {
            return JsonConvert.DeserializeObject<PersistentData>(input);
        }

        /// <summary>
        /// Overwrites the file with indented JSON of every [JsonProperty] member, without merging
        /// any existing content.
        /// </summary>
        public void SaveDataToFile()
        {
            System.IO.File.WriteAllText(DirInfo.PersistentDir.Value, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        #endregion Public methods
    }
}
