/*
 * Static fields that share the current backup state, logger, settings, versioning manager, icon
 * overlay and shell notify handlers, and the CSE handler across the program, plus two read-only
 * constants. The fields start as null and must be assigned before use.
 */
using JalteTra;
using Dalvonia.Versioning;

namespace Dalvonia.CommonTypes
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1036:OverrideMethodsOnComparableTypes", Justification="In our Class we have members that should be public")]
    public static class CoreStaticMembers
    {
        #region Core Static Handlers
               
        public static BackupManagerStatus oCurrentBackupManagerState;
        public static Logger ologger;
        public static GlobalSettings oSettings;
        public static VersioningManager oVersioningManager;
        /// <summary>
        /// RenamedFilesDetector checks this handler for null before use, but it uses ologger and
        /// oSettings without a check.
        /// </summary>
        public static IconOverlyHandler oIconOverlayhandler;
        public static ShellNotifyHandler oShellNotifyHandler;
        public static Dalvonia.BackupManager.CSEHandler oCSHandler;

        public static int MAX_PATH
        {
            get
            {
                return _MaxPath;
            }
        }

        /// <summary>
        /// Path-length threshold of 250, exposed read-only through MAX_PATH.
        /// </summary>
        private static int _MaxPath=250;

        public static string LONG_PATH_FOLDER_NAME
        {
            get
            {
                return _LongPath;
            }
        }

        private static string _LongPath="Long_Path";

        #endregion       
    }
}
