/*
 * Describes one downloadable or installed game version, release or beta, with its local executable
 * path and whether card files can be used with it.
 */
using System;

namespace Data.DbModels
{
    public class GameVersionModel
    {
        public string VersionName { get; set; }

        public long VersionLadder { get; set; }

        public long HotfixLadder { get; set; }

        public bool IsInstalled { get; set; }

        public string LocalExePath { get; set; }

        public Uri DirectDownloadUri { get; set; }

        public GameVersionType Type { get; set; }

		public string Code { get; set; }

        /// <summary>
        /// True when the installed version has a Cards folder beside its executable.
        /// </summary>
        public bool IsCardCompatible => LocalExePath != null && System.IO.Directory.Exists(LocalExePath + "\\Cards");

        public enum GameVersionType
        {
            Release,
            Beta
        }

        /// <summary>
        /// Display and string formatting show VersionName, which is null when the property was
        /// never set.
        /// </summary>
        public override string ToString()
        {
            return VersionName;
        }
    }
}
