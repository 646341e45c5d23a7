/*
 * Keeps the launcher's user settings in Persistent.json under AppData and rewrites that file
 * whenever any property is set, because each setter saves the whole object. ReadFromFile loads the
 * file when it exists, and otherwise builds defaults and saves them. Deserializing runs the
 * parameterless constructor and then the setters, so even reading the settings rewrites the file
 * several times, ending with the loaded values.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace VivaLauncher
{
    public class PersistentData
    {
        private string _DefaultInstallDirectory = 
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VivaLauncher\\Game";

        private string gameInstallDirectory;
        [JsonProperty]
        public string GameInstallDirectory
        {
            get => gameInstallDirectory;
            // Every setter here works the same way: store the field, then save the full object, so
            // callers change one option and need no separate save call.
            set
            {
                gameInstallDirectory = value;
                SaveDataToFile();
            }
        }

        private bool gameUpdateChecks;
        [JsonProperty]
        public bool GameUpdateChecks
        {
            get => gameUpdateChecks;
            set
            {
                gameUpdateChecks = value;
                SaveDataToFile();
            }
        }

        private bool isFirstStart;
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

        private bool launcherUpdateChecks;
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

        private bool removeDepreciatedBetas;
        [JsonProperty]
        public bool RemoveDepreciatedBetas
        {
            get => removeDepreciatedBetas;
            set
            {
                removeDepreciatedBetas = value;
                SaveDataToFile();
            }
        }

        private string selectedVersionOnStartup;
        [JsonProperty]
        public string SelectedVersionOnStartup
        {
            get => selectedVersionOnStartup;
            set
            {
                selectedVersionOnStartup = value;
                SaveDataToFile();
            }
        }

        /// <summary>
        /// Json.NET calls this before it applies the values from the JSON, so each of these six
        /// assignments first writes defaults to disk, and each property then set from the file
        /// writes it again.
        /// </summary>
        [JsonConstructor]
        public PersistentData()
        {
            IsFirstStart = true;
            GameUpdateChecks = true;

            LauncherUpdateChecks = true;
            SelectedVersionOnStartup = string.Empty;
            GameInstallDirectory = _DefaultInstallDirectory;
            RemoveDepreciatedBetas = true;
        }

        /// <summary>
        /// Each assignment saves at once, so the file is written six times, and the first writes
        /// still show the fields not yet set at their defaults, false or null.
        /// </summary>
        public PersistentData(bool isFirstStart, bool gameUpdateChecks, bool launcherUpdateChecks, bool removeDepreciatedBetas,
            string selectedVersionOnStartup, string gameInstallDirectory)
        {
            IsFirstStart = isFirstStart;
            GameUpdateChecks = gameUpdateChecks;
            LauncherUpdateChecks = launcherUpdateChecks;
            SelectedVersionOnStartup = selectedVersionOnStartup;
            GameInstallDirectory = gameInstallDirectory;
            RemoveDepreciatedBetas = removeDepreciatedBetas;
        }

        public static PersistentData ReadFromFile()
        {
            if (File.Exists(DirInfo.PersistentDir.Value))
            {
                return ReadFromJson(File.ReadAllText(DirInfo.PersistentDir.Value));
            }
            else
            {
                // With no file, the constructor writes its defaults, the initializer sets most of
                // them again with another save each, and the final SaveDataToFile leaves this
                // state on disk.
                PersistentData persistentData = new PersistentData()
                {
                    GameUpdateChecks = true,
                    GameInstallDirectory = DirInfo.ExecutablesDir.Value,
                    IsFirstStart = true, LauncherUpdateChecks = true,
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

        private void SaveDataToFile()
        {
            // File.WriteAllText replaces the file but does not create folders, so the Resources
            // folder under AppData must exist before any property is set.
            File.WriteAllText(DirInfo.PersistentDir.Value, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
