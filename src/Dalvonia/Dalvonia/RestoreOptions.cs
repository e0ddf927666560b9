/*
 * Holds the options for a restore: where files go, when existing files are replaced, cache and
 * hybrid folders, and two tables mapping standard machine folders to paths.
 */
using System.Collections.Generic;
using Dalvonia.BackupManager;


namespace Dalvonia
{
    public class RestoreOptions
    {
        /// <summary>
        /// The alias names share values, so Original and RestoreOriginal both equal RL_ORIGINAL.
        /// </summary>
        public enum RestoreLocation
        {
            RL_ORIGINAL = 0,
            RL_ALTERNATIVE,
            RestoreOriginal = RL_ORIGINAL,
            Original = RL_ORIGINAL,
            RestoreAlternate = RL_ALTERNATIVE
        };

        /// <summary>
        /// RO_DEFAULT and RestoreOnlyNewDest both equal RO_REPLACE_NEWER, which is 0.
        /// </summary>
        public enum ReplaceOptions
        {
            RO_REPLACE_NEWER = 0,
            RO_ALWAYS_REPLACE,
            RO_DONT_REPLACE,
            RO_DEFAULT = RO_REPLACE_NEWER,
            AlwaysReplace = RO_ALWAYS_REPLACE,
            DontReplace = RO_DONT_REPLACE,
            RestoreOnlyNewDest = RO_REPLACE_NEWER
        };

        /// <summary>
        /// Keys for the folder tables, where aliases such as Desktop reuse the value of
        /// PathDesktop.
        /// </summary>
        public enum MachinePaths
        {
            PathDesktop = 0,
            PathDocuments,
            PathMusic,
            PathPictures,
            PathProgramData,
            PathProgFiles64,
            PathProgFiles86,
            PathVideos,
            PathWindows,
            System_32,
            UserProfiles,
            Desktop = PathDesktop,
            My_Documents = PathDocuments,
            My_Pictures = PathPictures,
            My_Music = PathMusic,
            Common_Application_Data = PathProgramData,
            Program_Files = PathProgFiles64,
            Program_FilesEX86 = PathProgFiles86
        };

        public string sAlternativeLocation = string.Empty;
        public string sCurrentViewParentPath = string.Empty;
        public string sDownloadCacheFolder = string.Empty;

        public bool sRestoreHybrid = false;
        public string sHybridLocation = string.Empty;

        /// <summary>
        /// The current machine's folders and those recorded for the restore, both keyed by the same
        /// folder kind.
        /// </summary>
        public Dictionary<MachinePaths, string> CurrentMachinePaths = new Dictionary<MachinePaths, string>();
        public Dictionary<MachinePaths, string> RestoreMachinePaths = new Dictionary<MachinePaths, string>();
        public RestoreLocation RL;
        public ReplaceOptions RO;
    }
}
