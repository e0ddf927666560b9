/*
 * Declares plain value-type records for the program's settings: file-system locations, user
 * configuration flags and limits, the last time each account or storage error was seen, and small
 * config records for the CES, archive and hybrid features. None of the types has methods or
 * constructors. Every field therefore starts at its default (null strings, false, zero,
 * DateTime.MinValue) until a caller assigns it. Because they are structs, they are copied whenever
 * they are passed or assigned.
 */
using System;

namespace Dalvonia
{    
    /// <summary>
    /// Holds one string per location the program uses. No path is built, combined or validated
    /// here, so each field stays null until some caller fills it in.
    /// </summary>
    public struct DalvoniaPaths
    {
        public string ConfigPath;
        public string UserInfoPath;
        public string UserInfoSecurePath;
        public string JobFolder;
        public string RootDirectory;

        /// <summary>
        /// Fields are public and writable one by one, so nothing keeps related paths, such as a
        /// folder and files inside it, consistent with each other.
        /// </summary>
        public string LogsFolder;
        public string DataXMLPath;
        public string DBPath;
        public string BackupCacheDirectory;
        public string AutoExcludeXMLPath;
        public string AutoExcludeXMLPathEx;
        public string RenameAutoExclude;
        public string RulesXMLPath;
        public string PolicyXMLPath;
        public string TempCredentialsPath;

        public string MachineInfoPath;
        public string SmartSelectionXMLPath;
        public string Editable_SmartSelectionXMLPath;
        public string FiltersPath;
        public string DeDupTempFolderPath;
        public string OnlineTempPath;
        public string BackupRunSettingXMLFilePath;
        public string OnlinePurgeTemp;
        public string DataSelectionPath;
        public string DataSelectionFreePath;
        public string xDeltaTempFolder;
        public string xDeltaBlocksTemp;
        public string xDeltaExecPath;
        public string RSyncTempFolder;
        public string RSyncBlocksTemp;
        public string RSyncExecPath;
        public string ThumbsCacheFolderPath;        

        /// Exception Logging
        public string DalvoniaErrorManagment;
        public string DataFolderPath;
        public string DalvoniaLauncherPath;
        public string QueueXMLPath;
        public string OvelayStateXMLPath;
        public string OldMachineGUIDRef;

        //RAW file types
        public string dcRawExePath;
        public string RAWImagesCach;
        public string DrivesInfoFilePath;
        public string DriveGUIDFileName;

        /// CES
        public string CESConfigPath;
        public string CESTempFolder;
        public string CESSignTemp;
        public string VSSCache;
        public string CSRestoreJobPath;

        /// Hybrid
        public string HybridDBPath;
        public string HybridConfigFile;
        public string HybridFiltersPath;

        //Archive
        public string ArchiveConfigFile;
        public string ArchiveTempPath;

        public string BrandFolder;
        public string LastCrashDate;
        public string BackupStatusReportsPath;

        public string NetworkInfoPath;
        public string RemoteRestoreInfoPath;
        public string ForceSSLMarker;
    }

    /// <summary>
    /// The values are set explicitly: InstantAndColdStorage is 3, the bitwise OR of InstantStorage
    /// (1) and ColdStorage (2), although the enum carries no Flags attribute.
    /// </summary>
    public enum StorageType
    {
        InstantStorage = 1,
        ColdStorage = 2,
        InstantAndColdStorage = 3
    }

    /// <summary>
    /// Mutable settings record. Being a struct, changing a field on a copy, for example one
    /// returned from a property or method, leaves the stored instance unchanged.
    /// </summary>
    public struct Configurations
    {
        /// <summary>
        /// Regular is fixed at 0, so Urgent and Mandatory take the implicit values 1 and 2. A
        /// default Configurations therefore has updateLevel set to Regular.
        /// </summary>
        public enum UpdateLevel
        {
            Regular=0,
            Urgent,                    
            Mandatory                     
        }
        public UpdateLevel updateLevel;
        /// <summary>
        /// An unassigned DateTime reads as DateTime.MinValue, which compares earlier than any real
        /// timestamp.
        /// </summary>
        public DateTime LastTrialExpiredPopupShown;
        public DateTime LastSuccessScan;        
        /// <summary>
        /// Unsigned 64-bit, unlike the int throttle and schedule fields below, so it cannot hold a
        /// negative value.
        /// </summary>
        public ulong nUploadSpeedMax;
        public ulong thumbSizeBytes;
        public int ThrottleSpeedBytes;
        public int ThrottleStartTime;
        public int ThrottleEndTime;
        public int ScheduleStartTime;
        public int ScheduleEndTime;
        public int BackupInterval;
        public int ScheduleDays;
        /// <summary>
        /// Stored as a plain int rather than the StorageType enum. Its default of zero matches no
        /// StorageType member, since those start at 1.
        /// </summary>
        public int StorageType;
        public int AllowedConnectionsTypes;
        public int FullScanInterval;
        public int HybridSizeinGB;
        public int DelayStartMinutes;
         //For BlockLevel Pro Users
        public string BlockLevelExt;
        //For Vss Pro Users
        public string ForcedVssExt;
        public string OnlineServiceURL;
        public string ExceptionsLogServiceURL;
        public string CacheFolder;
        public string HybridBackupFolder;
        public string LinkSourceID;
        public string WifiSafelist;

        /// <summary>
        /// Every bool in this struct defaults to false when the struct is created without
        /// assignment.
        /// </summary>
        public bool Compression;
        public bool Gamemode;
        public bool AllowHiddenFiles;
        public bool ShowHiddenFiles;
        public bool AllowBackupMarkers;
        public bool AllowBatteryMode;
        public bool EnableContextMenu;
        public bool ThrottleEnabled;
        public bool IsThrottleEnabledNow;
        public bool EnableTimedThrottling;
        public bool EnableBackupInterval;
        public bool EnableLog;
        public bool EnableAutoExclude;
        public bool EnableStream;
        public bool EnableColdStorage;
        public bool EnableRAWProcessing;
        public bool ShowCESNotification;
        public bool ShowExitMessage;
        public bool ShowBackgroundRunInfoBalloon;
        public bool EnableSSL;
        public bool EnableMultiThreadedUpload;
        public bool EnbaleHybridBackup;
        public bool LimitHybridBackupSize;
        public bool EnableHybridFilters;
        
        //For smart selection in cold storage backups, show only supported formats
        public bool IsColdSmartSelection;
        public bool ShowNoConfigToast;
        public bool AllowAllWifi;

        //Message of old version
        public bool IsOldVersion;
        /// <summary>
        /// These timestamps, like the others in this struct, stay at DateTime.MinValue until set.
        /// </summary>
        public DateTime LastOldVersionFlagReceived;
        public DateTime LastUpdateCheck;
        public DateTime LastForcedSSL;

        public bool EnablePassCode;
        public String PassCode;
        public DateTime LastFailedClientAccess;
        public bool EnableSharing;
        public bool EnableUninstall;
        public bool EnableAddFiles;
        public bool EnableRemoveFiles;
        public bool EnablePause;
        public bool EnableRunBackupNow;
        public bool EnableAppExit;
    }


    /// <summary>
    /// Each field records when a given account, machine or storage error was last observed, and
    /// stays at DateTime.MinValue until assigned.
    /// </summary>
    public struct DalvoniaErrors
    {
        public DateTime LastAccountExpired;
        public DateTime LastAccountSuspended;
        public DateTime LastAccountQuotaExceeded;
        public DateTime LastUserSuspended;
        public DateTime LastInvalidUsername;
        public DateTime LastInvalidPassword;
        public DateTime LastUserQuotaExceeded;
        public DateTime LastMachineSuspended;
        public DateTime LastMachineArchived;
        public DateTime LastMachineDeleted;
        public DateTime LastColdStorageExceeded;
        public DateTime LastServerAuthCheck;

        public DateTime LastLowSpaceInstantError;
        public DateTime LastLowSpaceColdError;
        public DateTime LastCESDiskFull;
    }
    ///<summary>For CES</summary>
    public struct CESConfig
    {
        /// <summary>
        /// CESConfigured and CESEnabled are separate flags; nothing in this struct ties one to the
        /// other.
        /// </summary>
        public bool CESConfigured;
        public bool CESEnabled;
        public String CESDrive;
        public String CESPass;
    }

    /// <summary>
    /// ArchiveConfig and HybridConfig each wrap a single timestamp, defaulting to
    /// DateTime.MinValue.
    /// </summary>
    public struct ArchiveConfig
    {
        public DateTime lastArchiveUploadDate;
    }

    public struct HybridConfig
    {
        public DateTime lastPurgeDate;
    }
}
