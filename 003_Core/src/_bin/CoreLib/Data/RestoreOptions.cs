using System.Collections.Generic;
using Dalvonia.BackupManager;


namespace Dalvonia
{
    public class RestoreOptions
    {
        public enum RestoreLocation
        {
            RL_ORIGINAL = 0,
            RL_ALTERNATIVE
        };

        public enum ReplaceOptions
        {
            RO_REPLACE_NEWER = 0,
            RO_ALWAYS_REPLACE,
            RO_DONT_REPLACE
        };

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
        };

        public string sAlternativeLocation = string.Empty;
        public string sCurrentViewParentPath = string.Empty;
        public string sDownloadCacheFolder = string.Empty;

        public bool sRestoreHybrid = false;
        public string sHybridLocation = string.Empty;

        public Dictionary<MachinePaths, string> CurrentMachinePaths = new Dictionary<MachinePaths, string>();
        public Dictionary<MachinePaths, string> RestoreMachinePaths = new Dictionary<MachinePaths, string>();
        public RestoreLocation RL;
        public ReplaceOptions RO;
    }
}
