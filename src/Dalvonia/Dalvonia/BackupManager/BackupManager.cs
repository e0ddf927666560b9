/*
 * Holds the backup engine's shared state and wires its parts together, reports periodic status to
 * the UI, reacts when file population completes, and clears leftover cache files. The constructor
 * creates the background worker and the files populator, loads settings and rename exclusions, and
 * sets up the VSS manager and the files reporter. When population completes, the handler marks
 * scanning as done and runs rename detection over the deleted items. It then passes the deleted
 * and renamed lists to the online purge and rename threads. The status timer handler derives a
 * protection level from the pending and backed-up counts, moves the next-run time forward once it
 * has passed, and raises the UI status event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Timers;
using JalteTra;
using Dalvonia.Versioning;
using System.Linq;
using VSSManager;
using static Dalvonia.Scanner;
using LanreNor;
using System.Xml;
using Dalvonia.ContinueBackupManager;
using Dalvonia.xDeltaManager;
using DordeLix;
using IconOverlyComm;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.DeltaManagers;
using Dalvonia.HybridBackup;
namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {

        #region // <-------------------------- " DECLARATION " ------------------------//
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes.
        /// </summary>
        private const long MinBlSize = 5 * 1024 * 1024;
        /// <summary>
        /// 1 * 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private const int CopyBufferSize = 1 * 1024 * 1024; // 1MB

        private xdeltaManager _BlManager = new xdeltaManager();
        private RSyncManager _rsManager = new RSyncManager();
        private Settings oSettings = Settings.GetInstance();
        private BackupList m_backupList = null;
        private List<DeletedFile> lstWatcherDeletedFiles = new List<DeletedFile>();

        /// <summary>
        /// Keyed by a ulong value, so each key holds at most one rename entry.
        /// </summary>
        private Dictionary<ulong, RenameObject> _lstWatcherRenamedFiles = new Dictionary<ulong, RenameObject>();

        BackgroundWorker BackgroundBackup = null;
        FilesReport _filesReportManager = null;

        public Dictionary<string, SearchDir> m_searchDirectories = null;

        int nConsumedFilesCount = 0;

        /// <summary>
        /// Set to true by the populator completion handler, together with clearing
        /// bScanningStarted.
        /// </summary>
        public volatile bool bPopulationFinished = false;

        public /*volatile*/ bool bBackupManagerCompleted = false;
        public volatile bool bBackupManagerFinished = false;
        public volatile bool bBackupManagerPaused = false;
        public volatile bool bBackupManagerResumed = false;
        public volatile bool bBackupManagerAborted = false;
        public volatile bool bBackupManagerAbortedStatus = false;
        public volatile bool bBackupManagerSoftAbortedStatus = false;

        double dCurrentSpeed = 0;

        private IBackupPlugin _ICompressorBackupPlugin;
        private IBackupPlugin _IHashGeneratorPlugin;

        public bool bRunBackupNow = false;
        private volatile bool bDedupQueCompleteRecieved = false;

        PreviousJobRecovery oRecoveryObject = null;

        public FilesPopulator oFilesPopulator = null;

        public event CheckCacheDelegate CheckCache;

        private VSSSnapshotManager _VSSManager = null;

        private int nUploadedCountPerBackupRun = 0;

        public DateTime dtiBackupStartTime;

        public DateTime dtiBackupFinishTime;

        public DateTime dtiNextBackupTime;

        public double dSettingsInterval;

        System.Timers.Timer oGlobalDeDupTimer = null;

        System.Timers.Timer oOnlineDeleteTimer = null;

        System.Timers.Timer oOnlineRenameTimer = null;

        System.Timers.Timer oSendUIStatus = null;


        System.Timers.Timer CheckUploadArchiveTimer = null;

        private volatile bool bShouldStartOMForUpload = true;
        private volatile bool bShouldStartOMForCheckDeDup = true;
        private volatile bool bShouldStartOMForPurge = true;
        private volatile bool bShouldStartOMForRename = true;

        /// <summary>
        /// Starts non-signaled, so any Wait on it blocks until Set is called.
        /// </summary>
        private ManualResetEvent eventCahcelimitReached = new ManualResetEvent(false);

        private System.Xml.XmlDocument xdoc_HashGeneratorPluginSettings = null;
        private System.Xml.XmlDocument xdoc_CompressorPluginSettings = null;

        public System.Xml.XmlDocument HashGeneratorPluginSettings
        {
            get { return xdoc_HashGeneratorPluginSettings; }
            set { xdoc_HashGeneratorPluginSettings = value; }
        }

        public System.Xml.XmlDocument CompressorPluginSettings
        {
            get { return xdoc_CompressorPluginSettings; }
            set { xdoc_CompressorPluginSettings = value; }
        }

        public IBackupPlugin CompressorBackupPlugin
        {
            get { return _ICompressorBackupPlugin; }
            set { _ICompressorBackupPlugin = value; }
        }

        public IBackupPlugin HashGeneratorBackupPlugin
        {
            get { return _IHashGeneratorPlugin; }
            set { _IHashGeneratorPlugin = value; }
        }
        
        int nFirstTime = 0;

        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then resets itself, so two
        /// Sets with no waiter in between wake only one later wait.
        /// </summary>
        public readonly AutoResetEvent eventRunBackupNow = new AutoResetEvent(false);
        public bool bBackupManagerWaiting = true;
        /// <summary>
        /// The status handler compares this with dtiNextBackupTime to decide whether a passed
        /// next-run time may be recalculated; it starts at MinValue, so at first it differs from
        /// any real next-run time.
        /// </summary>
        public DateTime LastHandledIntervalTime = DateTime.MinValue;
        /// <summary>
        /// Lock object under which the status handler reads the scheduling flags and rewrites
        /// dtiNextBackupTime.
        /// </summary>
        public object NextRunSync = new object();
        /// <summary>
        /// While true, the status handler leaves an expired dtiNextBackupTime unchanged until
        /// LastHandledIntervalTime equals it.
        /// </summary>
        public bool IsFirstSchedule = true;

        /// <summary>
        /// new DateTime(0) is zero ticks, the same instant as DateTime.MinValue.
        /// </summary>
        private DateTime nLastCheckTime = new DateTime(0);
        private bool bRunCheckDeDupNow = false;
        public List<GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<GlobalRuleObj>();

        private readonly HybridFiltersManager _hybridFiltersManager = new HybridFiltersManager();

        private double dTotalProgress = 0;

        private OnlineHandlerBase oUploadOnlineHandler = null;
        private OnlineHandlerBase oCheckDeDupOnlineHandler = null;
        private OnlineHandlerBase oPurgeOnlineHandler = null;
        private OnlineHandlerBase oRemoveOnlineHandler = null;
        private OnlineHandlerBase oThumbsUploadOnlineHandler = null;
        private OnlineHandlerBase oRenameOnlineHandler = null;

        private DataXMLHandler oCurrentIncludeHandler = null;
        private DataXMLHandler rulesHandler = null;
        private DordeLix.DordeLix oWatcher = null;

        private double dCalculatedUploadSpeed = 0;

        private long lBackupCacheSize = 0;
        private int nBackupCacheFilesCount = 0;

        public volatile bool bProcessingStarted = false;

        private ColdStorageValidator _ColdStorageVal = null;

        private Thread oUploadThread = null;
        private Thread _uploadArchiveThread = null;
        private BackupDataArchiveManager _backupArchiveManager = null;

        public ManualResetEvent AbortHybridReIndexEvent;
        private bool _bHybridReIndexStarted = false;
        private long _totalReIndexCount = 0;
        private long _totalReindexSize = 0;
        private long _totalReindexSizeProcessed = 0;
        private long _totalReindexCountProcessed = 0;

        private object VssInstanceLock = new object();
        private object PurgeLock = new object();


        #endregion
        #region // -------------------------- " PROPERTIES " ---------------------------//

        private object extensionsLock = new object();
        private List<string> aForcedVSSExtensions = new List<String>();
        private List<string> aBLExtensions = new List<String>();
        private List<string> _renameAutoExclude = new List<string>();





        #endregion

        // -------------------------- " CLASS EVENTS " ---------------------------//

        #region // <---------------  EVENTS DECLARATION ---------------> //

        private object timerLockObject = new object();
        /// <summary>
        /// Created signaled, so WaitOne passes at once until Reset is called, and blocks after that
        /// until Set.
        /// </summary>
        public ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        private object _coldStorageLock = new object();

        //Progress event
        public virtual event BackupManagerProgress BackupManagerProgressEvent;

        public virtual event BackupManagerComplete BackupManagerCompleteEvent;

        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;

        public virtual event BackupManagerSendUIStatus BackupManagerSendUIStatusEvent;

        public virtual event BackupManagerUserFlagsUpdated BackupManagerBackupManagerUserFlagsUpdatedEvent;

        public virtual event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;

        public event ScannerCompleted MainScannerCompletedEvent;

        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        #endregion

        /// <summary>
        /// The finalizer runs on the finalizer thread at a time the garbage collector picks. It
        /// stops the status timer before releasing m_backupList because the timer's elapsed handler
        /// reads m_backupList.
        /// </summary>
        ~BackupManager()
        {
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }

            if (m_backupList != null)
            {
                m_backupList.DumpToDisk();
                m_backupList = null;
            }

            if (_hybridDB != null)
            {
                _hybridDB.DisconnectDB();
            }

            if (_filesReportManager != null)
            {
                _filesReportManager.AbortFilesReporter();
            }
        }

        private object ODeDupLockObject = new object();

        /// <summary>
        /// The semaphore starts with count 0, so WaitOne blocks until Release is called; a Release
        /// that would raise the count above nMaxEntriesSize throws SemaphoreFullException.
        /// </summary>
        private System.Threading.Semaphore oDeDupTempLimitSemaphore = new System.Threading.Semaphore(0, nMaxEntriesSize);

        /// <summary>
        /// Default cache count. The constructor's parse of AppConfig:MaxCacheCount only replaces it
        /// with a positive value.
        /// </summary>
        private long MaximumAllowedCacheCount = 10000;//Max Allowed Cache Count;
        public volatile bool bScanningStarted = true;

        private Dictionary<string, SkippedItems> DicSkippedFiles =
            new Dictionary<string, SkippedItems>();

        private object DBLock = new object();
        // -------------------------- "  FUNCTIONS " ---------------------------//


        DateTime lastCheckTime = DateTime.MinValue;
        bool bLastCheckResult = true;

        /// <summary>
        /// The populator and the worker are wired to this instance's handlers here. Nothing in the
        /// constructor starts the worker or the population.
        /// </summary>
        public BackupManager(DataXMLHandler currentIncludeHandler, BackupList BackupList)
        {
            // Cancels, disposes and drops any existing worker. Each step has its own try, so an
            // exception in one step does not skip the others.
            if (BackgroundBackup != null)
            {
                try
                {
                    BackgroundBackup.CancelAsync();
                }
                catch (Exception)
                {
                }

                try
                {
                    BackgroundBackup.Dispose();
                }
                catch (Exception)
                {
                }

                try
                {
                    BackgroundBackup = null;
                }
                catch (Exception)
                {
                }

                // Values of zero or below, and text that fails Int64.Parse, all give 10000. For
                // example, "0" gives 10000, "abc" throws FormatException and gives 10000, and
                // "5000" gives 5000.
                try { this.MaximumAllowedCacheCount = Int64.Parse(Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.Xml)); if (this.MaximumAllowedCacheCount <= 0) { this.MaximumAllowedCacheCount = 10000; } }
                catch (Exception) { this.MaximumAllowedCacheCount = 10000; }
            }
            BackgroundBackup = new BackgroundWorker();
            BackgroundBackup.DoWork += OnBackupManager_DoWork;
            BackgroundBackup.RunWorkerCompleted += OnBackupManager_Completed;
            this.oCurrentIncludeHandler = currentIncludeHandler;
            // The populator gets the same include handler and backup list that this instance
            // keeps, so both work on one pending list.
            this.oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
            // Subscribed before the populator can finish, so the completion handler is not missed.
            this.oFilesPopulator.PopulatorCompletedEvent += oFilesPopulator_PopulatorCompletedEvent;
            this.m_backupList = BackupList;
            this.oRecoveryObject = new PreviousJobRecovery();

            this.vLoadBackupSettings();
            LoadRenameAutoExclude();

            // The rules handler reads the policy XML path and shares m_backupList with the
            // populator.
            this.rulesHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
            this._VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
            this._VSSManager.SetLog(CoreStaticMembers.ologger);


            _filesReportManager = new FilesReport();
            // When the reporter asks for the pending count, it is answered from m_backupList
            // through OnFilesReportRequestPendingCount.
            _filesReportManager._requestPendningCount += OnFilesReportRequestPendingCount;
        }

        /// <summary>
        /// Does nothing when no rename-exclude path is configured. If the file is missing, it is
        /// first generated from RenEx.xml in the root directory, and a failure there is logged and
        /// ends the method with no entries loaded. Each Data/Item element must carry a path
        /// attribute: without one, Attributes["path"] is null and .Value throws out of this method.
        /// </summary>
        void LoadRenameAutoExclude()
        {
            var oSettings = Settings.GetInstance();
            if (!String.IsNullOrEmpty(oSettings._DalvoniaPaths.RenameAutoExclude))
            {
                if (!File.Exists(oSettings._DalvoniaPaths.RenameAutoExclude))
                {
                    try
                    {
                        XmlDocument xdoc = new XmlDocument();
                        // Setting XmlResolver to null stops the loader from resolving external
                        // DTDs or entities.
                        xdoc.XmlResolver = null;
                        // The file name is appended by plain concatenation, so RootDirectory must
                        // already end with a directory separator.
                        xdoc.Load(oSettings._DalvoniaPaths.RootDirectory + "RenEx.xml");
                        Policy policy = new Policy();
                        policy.GenerateAutoExcludeXML(xdoc, oSettings._DalvoniaPaths.RenameAutoExclude);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException(string.Format("Failed to generate rename exclude XML"));
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                        return;
                    }
                }

                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                // This load sits outside any try, so a missing or malformed file throws to the
                // caller, which is the constructor.
                xDoc.Load(Settings.GetInstance()._DalvoniaPaths.RenameAutoExclude);
                XmlNodeList items = xDoc.SelectNodes("Data/Item");

                if (items != null)
                {
                    foreach (XmlNode node in items)
                    {
                        if (node.Attributes == null)
                            continue;

                        string ruleId = node.Attributes["path"].Value.ToString();
                        // Items whose path attribute is empty are skipped rather than added.
                        if (!String.IsNullOrEmpty(ruleId))
                        {
                            _renameAutoExclude.Add(ruleId);
                        }
                    }
                }
            }
        }


        void OnFilesReportRequestPendingCount()
        {
            _filesReportManager.SetPendingCount(m_backupList.GetCount());
        }

        public void SendFailedFiles()
        {
            if (_filesReportManager == null)
                return;
            _filesReportManager.SendFailedFiles();
        }

        /// <summary>
        /// ResetCount is passed through to the reporter; when the reporter is null, the result is 0
        /// and nothing is reset.
        /// </summary>
        public int GetBackupCountSoFar(bool ResetCount = true)
        {
            if (_filesReportManager == null)
                return 0;
            return _filesReportManager.GetBackedupCount(ResetCount);
        }

        /// <summary>
        /// IsBusy is true from RunWorkerAsync until the worker's DoWork returns.
        /// </summary>
        public bool IsBackupThreadRunning()
        {
            return BackgroundBackup != null && BackgroundBackup.IsBusy;
        }

        // ------- Getting Next Backup Time - start-----------------------------------------------------          
        private void oSendUIStatus_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Timer handler that builds a BackupStatus snapshot: pending count, backed-up count,
            // protection level, next and last run times, and upload speed. It then raises
            // BackupManagerSendUIStatusEvent.
            int nPendingListCount = m_backupList.GetCount();
            int nBackedUpCount = 0;

            // Reads the Count while holding the lock on the dictionary itself, the same object
            // other code would lock to change it.
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
            {
                nBackedUpCount = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
            }

            ProtectionLevel enumlevel = ProtectionLevel.Unprotected;
            if (nPendingListCount > 0)
            {
                // Pending is above zero here, so the divisor is at least 1 and the percentage is
                // defined.
                int BackUpItemsCount = (nBackedUpCount + nPendingListCount);
                double nPercentage = (((double)nPendingListCount / (double)BackUpItemsCount) * 100);

                // Pending as a share of all items. With 30 pending and 970 backed up, the share is
                // 3%, so Protected. With 200 and 300 it is 40%, so Partial. With 600 and 400 it is
                // 60%, so Unprotected. Exactly 5% takes the first branch, and 0 backed up gives
                // 100%.
                if (nPercentage <= 5)  // at most 5% of the files are still pending, so most of the files are uploaded
                    enumlevel = ProtectionLevel.Protected;
                else if (nPercentage >= 5 && nPercentage <= 50) // between 5 and 50 percent remaining thats mean half of the files are uploaded so it's partial stage
                    enumlevel = ProtectionLevel.Partial;
                else
                    enumlevel = ProtectionLevel.Unprotected;
            }

            else
            {
                // With nothing pending, the level is Protected even if nothing has been backed up
                // yet.
                enumlevel = ProtectionLevel.Protected;
            }

            // The next-run time is touched only once it is in the past.
            if (dtiNextBackupTime < DateTime.Now)
            {
                if (this.oSettings._Configurations.EnableBackupInterval)
                {
                    lock (NextRunSync)
                    {
                        bool bRecalculateNextRun = true;
                        // After a finished run, on the first schedule, or after a soft abort, a
                        // passed next-run time that is not yet recorded in LastHandledIntervalTime
                        // is kept as it is instead of being moved forward.
                        if (bBackupManagerFinished || IsFirstSchedule || bBackupManagerSoftAbortedStatus)
                        {
                            if (LastHandledIntervalTime != this.dtiNextBackupTime)
                            {
                                bRecalculateNextRun = false;
                            }
                        }

                        if (bRecalculateNextRun)
                        {
                            // For example, with a finish at 10:00 and an interval of 3,600,000 ms,
                            // the next run is 11:00; if it is already 11:30, the next run becomes
                            // 12:30.
                            dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                            if (DateTime.Now > dtiNextBackupTime)
                            {
                                dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                            }
                        }
                    }
                }
                else
                {
                    // With interval scheduling disabled, the next-run time is taken from the
                    // Windows task scheduler.
                    this.dtiNextBackupTime = Dalvonia.Scheduler.WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                }
            }

            // -------------------------- [ START NEW STRUCT FOR UI STATUS ] -------------------------------

            BackupStatus oBackupStatus = new BackupStatus();

            // Once the list has hit its limit, the limit value nMaxEntriesSize is reported instead
            // of the counted pending items.
            if (m_backupList.bBackupListLimitReached == true)
            {
                oBackupStatus.bPendingCountLimitReached = true;
                oBackupStatus.nPendingFilesCount = m_backupList.nMaxEntriesSize;
            }
            else
            {
                oBackupStatus.bPendingCountLimitReached = false;
                oBackupStatus.nPendingFilesCount = nPendingListCount;
            }

            oBackupStatus.enumCurrentPLevel = enumlevel;
            oBackupStatus.dtiNextBackupRun = dtiNextBackupTime;
            oBackupStatus.dtiLastBackupRun = dtiBackupFinishTime;
            oBackupStatus.nTotalFileBackedUp = nBackedUpCount;
            oBackupStatus.dSpeedinBytes = dCalculatedUploadSpeed;
            BackupManagerSendUIStatusEvent(oBackupStatus);
        }

        #region //  <----------------------------------------------------  " Populator Event "------------------------ >

        bool bPopulatorEventSet = false;

        /// <summary>
        /// Runs when the populator finishes. It raises MainScannerCompletedEvent before the abort
        /// check, so that event fires even for an aborted run. A count of zero raises the complete
        /// event and sets the finished flag, but the method still goes on to deletion and rename
        /// handling.
        /// </summary>
        public void oFilesPopulator_PopulatorCompletedEvent(int nPopulationCount)
        {
            this.bScanningStarted = false;
            bPopulationFinished = true;
            MainScannerCompletedEvent();

            if (bBackupManagerAborted)
                return;

            if (nPopulationCount == 0)
            {
                BackupManagerCompleteEvent();
                this.bBackupManagerFinished = true;
            }

            if (CoreStaticMembers.oVersioningManager == null)
                return;

            // The deleted items from the versioning manager are matched against the pending backup
            // list to find renames.
            List<DeletedFile> lstDeletedItems = CoreStaticMembers.oVersioningManager.GetDeletedItems();

            #region //Begin Renamed Detection

            RenamedFilesDetector obj = new RenamedFilesDetector();

            List<RenamedPath> _lstRenamedSubSet = null;
            List<RenamedPath> _lstRenamedPath = null;


            // If rename detection throws, the error is logged and renames are skipped, but the
            // deletion handling and the purge thread below still run.
            try
            {
                _lstRenamedSubSet = obj.lstGetRenamedFilesList(lstDeletedItems, m_backupList);
            }
            catch (Exception exc)
            {

                CoreStaticMembers.ologger.LogToFile("**************** Renamed Files Exception ( lstGetRenamedFilesList)   **************** ::: " + exc.Message, LogActionStatus.Trace, LogActionType.HybridBackup);
                _lstRenamedSubSet = null;
            }
            finally
            {
                // The deleted-items list is cleared in every case, whether detection succeeded or
                // failed.
                lstDeletedItems.Clear();
                lstDeletedItems = null;
            }

            if (_lstRenamedSubSet != null)
            {
                // The raw renamed subset goes to the versioning manager first.
                // vDetectRenamedFolder then refines it into the path list that is logged and sent
                // to the rename thread.
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(_lstRenamedSubSet);
                _lstRenamedPath = obj.vDetectRenamedFolder(_lstRenamedSubSet);
                if (_lstRenamedPath != null)
                {
                    foreach (RenamedPath _obj in _lstRenamedPath)
                    {
                        CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------", LogActionStatus.Trace, LogActionType.HybridBackup);
                        CoreStaticMembers.ologger.LogToFile(_obj.sNewFilePath + " ---> " + _obj.sOldFilePath, LogActionStatus.Trace, LogActionType.HybridBackup);
                        CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------", LogActionStatus.Trace, LogActionType.HybridBackup);
                    }

                    CoreStaticMembers.ologger.LogToFile("**************** Renamed Files   **************** ::: " + _lstRenamedPath.Count, LogActionStatus.Trace, LogActionType.HybridBackup);
                }
            }
            #endregion //End Renamed File Detection

            // The result may be null; it is passed to the purge thread either way.
            List<DeletedFile> lstDeleted = CoreStaticMembers.oVersioningManager.HandleDeletedItems();
            if (lstDeleted != null)
            {
                CoreStaticMembers.ologger.LogToFile("**************** Deleted Files   **************** ::: " + lstDeleted.Count, LogActionStatus.Trace, LogActionType.HybridBackup);
            }

            vStartOnlineManagerPurgeThread(lstDeleted);

            // The rename thread starts only when folder-level detection produced a list.
            if (_lstRenamedPath != null)
            {
                vStartOnlineManagerRenameThread(_lstRenamedPath);
            }
        }


        #endregion


        //------------------------  Deleting items after Backing Up Content ------------------------ //

        public void CleanCacheFolders()
        {
            // Deletes files in the cache, dedup temp and thumbs folders. It skips the .gsxml and
            // ._gsxml files themselves, and it skips any file whose name plus .GSxml or ._GSxml
            // exists in any of the three folders.
            DirectoryInfo dirCacheFolder = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
            DirectoryInfo dirDeDupTempFolder = new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
            DirectoryInfo dirThumbsCacheFolder = new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            List<string> lstPaths = new List<string>();

            if (dirCacheFolder.Exists)
            {
                foreach (FileInfo file in dirCacheFolder.GetFiles("*.*"))
                {
                    // The third argument true makes the compare ignore case, so ".GSxml" and
                    // ".GSXML" also match.
                    if (string.Compare(file.Extension, ".gsxml", true) == 0)
                    {
                        continue;
                    }

                    if (string.Compare(file.Extension, "._gsxml", true) == 0)
                    {
                        continue;
                    }

                    lstPaths.Add(file.FullName);
                }
            }

            if (dirDeDupTempFolder.Exists)
            {
                foreach (FileInfo file in dirDeDupTempFolder.GetFiles("*.*"))
                {
                    if (string.Compare(file.Extension, ".gsxml", true) == 0)
                    {
                        continue;
                    }

                    if (string.Compare(file.Extension, "._gsxml", true) == 0)
                    {
                        continue;
                    }

                    lstPaths.Add(file.FullName);
                }
            }

            if (dirThumbsCacheFolder.Exists)
            {
                foreach (FileInfo file in dirThumbsCacheFolder.GetFiles("*.*"))
                {
                    if (string.Compare(file.Extension, ".gsxml", true) == 0)
                    {
                        continue;
                    }

                    if (string.Compare(file.Extension, "._gsxml", true) == 0)
                    {
                        continue;
                    }

                    lstPaths.Add(file.FullName);
                }
            }

            // Paths are collected first and deleted afterwards, so no folder is changed while its
            // GetFiles result is being walked.
            foreach (string path in lstPaths)
            {
                try
                {
                    string uniqueFile = Path.GetFileName(path);

                    if (uniqueFile == null)
                        continue;

                    // For example, the cache file "abc.dat" is kept if "abc.dat.GSxml" or
                    // "abc.dat._GSxml" exists in the cache, dedup temp or thumbs folder, whichever
                    // folder "abc.dat" itself is in.
                    string gsxmlinCache = Path.Combine(dirCacheFolder.FullName, uniqueFile) + ".GSxml";
                    string _gsxmlinCache = Path.Combine(dirCacheFolder.FullName, uniqueFile) + "._GSxml";
                    string gsxmlinTemp = Path.Combine(dirDeDupTempFolder.FullName, uniqueFile) + ".GSxml";
                    string _gsxmlinTemp = Path.Combine(dirDeDupTempFolder.FullName, uniqueFile) + "._GSxml";

                    string gsxmlinThumbCache = Path.Combine(dirThumbsCacheFolder.FullName, uniqueFile) + ".GSxml";
                    string _gsxmlinThumbCache = Path.Combine(dirThumbsCacheFolder.FullName, uniqueFile) + "._GSxml";

                    if (File.Exists(gsxmlinCache) ||
                        File.Exists(_gsxmlinCache) ||
                        File.Exists(gsxmlinTemp) ||
                        File.Exists(_gsxmlinTemp) ||
                        File.Exists(gsxmlinThumbCache) ||
                        File.Exists(_gsxmlinThumbCache))
                        continue;

                    // Each deletion has its own try, so a locked or missing file is logged and the
                    // rest are still processed.
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message);
                }
            }
        }
    }
}
