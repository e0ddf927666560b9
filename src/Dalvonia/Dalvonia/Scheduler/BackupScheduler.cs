/*
 * Keeps one backup engine (`m_currentBM`) alive and runs it on a schedule.
 * `InitializeAndStartBackup` starts a worker thread that loads the versioning database and checks
 * the cache folders. It then builds the rule handler and backup list, composes the compressor and
 * hasher settings XML, and creates, wires and starts the engine. A `System.Timers` timer re-arms
 * runs one configured interval after the last finish, and a second timer reloads rules and
 * restarts the file populator after each completed main scan. UI and worker requests (pending
 * list, removals, pause, resume, run now) are forwarded to the engine, and the engine's events are
 * re-raised through this class's own events.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using System.Xml;
using LanreNor;
using Dalvonia.BackupManager;
using Dalvonia.Versioning;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using System.Windows.Forms;
using System.IO.Compression;
using System.Globalization;
using Dalvonia.HybridBackup;
using System.Collections;
using JalteTra;

namespace Dalvonia.Scheduler
{
    /// <summary>
    /// Holds at most one engine at a time: a new `InitializeAndStartBackup` stops and drops the
    /// current engine before the worker builds the next one. Most forwarding members dereference
    /// `m_currentBM`, `m_backupList` or `m_currentIncludeHandler` without checks, so they need a
    /// completed initialization first.
    /// </summary>
    public class BackupScheduler
    {

        /// <summary>
        /// Signature of the hybrid re-index progress that `HybridReindexProgressCallBack` receives
        /// from the engine and re-raises through `HybridReindexProgressEvent`.
        /// </summary>
        public delegate void HybridReindexProgressDelegate(int Percentage, long totalFiles, long totalSize);

        public delegate void SendMessage(string sMessage);
        public event SendMessage SendMessageEvent;

        /// <summary>
        /// Written only by the scheduler tick: true when a tick finds the previous run still going,
        /// false when a tick accepts the next run. `IsBackupRunning` just reports it.
        /// </summary>
        private bool m_bIsBackupRunning = false;
        /// <summary>
        /// This field, `m_currentBM` and `m_backupList` stay null until the backup worker thread
        /// creates them. The engine is built on the same handler and list instances.
        /// </summary>
        DataXMLHandler m_currentIncludeHandler = null;
        Dalvonia.BackupManager.BackupManager m_currentBM = null;
        BackupList m_backupList = null;

        /// <summary>
        /// True until the first scheduler tick or `vRunBackupNow`. It is copied into each new
        /// engine's `IsFirstSchedule`, and while true the tick takes the rescheduling branch even
        /// if the previous run has not finished.
        /// </summary>
        bool bIsFirstSchedule = true;

        /// <summary>
        /// Delay in milliseconds that is loaded into `oSchedulerTimer`, recomputed from the last
        /// finish time. The default 5 * 60 * 1000 is 300,000 ms.
        /// </summary>
        double dTimerInterval = 5 * 60 * 1000;  //5 min;
        /// <summary>
        /// Configured gap between runs, in milliseconds. In interval mode it becomes
        /// `BackupInterval` * 60 * 1000, so a 30-minute setting gives 1,800,000. It is also the
        /// fallback whenever a computed delay is not positive.
        /// </summary>
        double dSettingsInterval = 5 * 60 * 1000;

        /// <summary>
        /// Created on each successful initialization, and on resume if missing. Its Windows event
        /// listeners are started there and stopped in `StopCurrentBackup`.
        /// </summary>
        CPUModesHandler oCPUModesHandler = null;

        /// <summary>
        /// Created bare in the constructor. Only `vStartScheduler` gives it an interval, a handler
        /// and `Enabled`.
        /// </summary>
        System.Timers.Timer oSchedulerTimer = null;

        Settings oSettings;

        /// <summary>
        /// Static and auto-reset, recreated unsignaled by every constructor. Each `WaitOne` in
        /// `PauseCurrentBackup` or `vRunBackupNow` consumes the signal. `vRunBackupNow` and
        /// `ResumeCurrentBackup` set it again, while a pause leaves it unsignaled until resume.
        /// </summary>
        public static System.Threading.AutoResetEvent eventBackupInitilaized;

        /// <summary>
        /// Set by the worker right after the compressor and hasher settings documents are attached
        /// to the new engine. A non-error `StopCurrentBackup` resets it.
        /// </summary>
        public AutoResetEvent eventCompressorSettingsLoaded = new AutoResetEvent(false);

        /// <summary>
        /// Built by `vInitializeManualWatcher` but left disabled. The engine's
        /// main-scanner-completed event enables it, and each tick reloads the rules and disables it
        /// again.
        /// </summary>
        System.Timers.Timer oManualWatchTimer;

        #region Events
        /// <summary>
        /// `_actionComplete`, `_actionError`, `_SendUIStatus` and `_SendBackupProgress` are invoked
        /// without null checks, so a subscriber has to be attached before the engine starts raising
        /// its events. The other events here are checked before use.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;

        public event SharedEvents.ActionErrorDelegate _actionError;

        public event SharedEvents.ActionProgressDelegate _actionProgress;

        public event SharedEvents.BackupManagerSendUIStatusDelegate _SendUIStatus;

        public event SharedEvents.BackupProgressDelegate _SendBackupProgress;

        public event SharedEvents.UserFlagsUpdate _UserFlagsUpdated;

        public event SharedEvents.DeletedFilesFromWebRecieved _DeletedFilesFromWebRecievedEvent;

        public event SharedEvents.CheckCacheDelegate CheckCache;
       
        #endregion

        /// <summary>
        /// Serializes `OnDBLoadCount`, so status reports raised while the versioning database loads
        /// go out one at a time.
        /// </summary>
        readonly object _countLock = new object();


        /// <summary>
        /// State of the most recent progress report. `m_currentBM_BackupManagerProgressEvent` uses
        /// it to decide whether to show non-priority states again.
        /// </summary>
        LanreNor.BackupProgressState enumLastState;

        /// <summary>
        /// While true, progress reports that are not in the priority state still reach the UI. It
        /// clears once a priority-state report is sent, and is re-armed after 5 seconds without
        /// one.
        /// </summary>
        bool bShowPreparing = true;

        /// <summary>
        /// Time of the last priority-state report sent to the UI. It starts at tick 0, so the first
        /// 5-second check in the progress handler passes at once.
        /// </summary>
        DateTime dtLastUploadingProgress = new DateTime(0L);

        /// <summary>
        /// Recomputed on every progress event from the settings: `TransferFile` when CES is
        /// enabled, otherwise `HybridBackup` when hybrid backup is enabled, otherwise `UploadFile`.
        /// </summary>
        LanreNor.BackupProgressState enumTopPrirotyState = LanreNor.BackupProgressState.UploadFile;

        /// <summary>
        /// True while the worker loads the versioning database. While it is true,
        /// `GetBackupManagerStatus` reports `Scanning` even before an engine exists.
        /// </summary>
        bool bLoadingDBStarted = false;

        /// <summary>
        /// Only loads settings and prepares the shared event and timer. No backup work starts until
        /// `InitializeAndStartBackup` is called.
        /// </summary>
        public BackupScheduler()
        {
            oSettings = Settings.GetInstance();
            oSettings.LoadFeaturesXML();

            eventBackupInitilaized = new System.Threading.AutoResetEvent(false);
            m_bIsBackupRunning = false;
            oSchedulerTimer = new System.Timers.Timer();
        }


        public void vInitializeManualWatcher()
        {
            // `FullScanInterval` is in minutes. For example, 60 becomes 60 * 60 * 1000 = 3,600,000
            // ms.
            double dInterval = oSettings._Configurations.FullScanInterval;

            dInterval = dInterval * 60 * 1000;

            CoreStaticMembers.ologger.LogToFile("BackupScheduler ---- vINitializeManualWatcher ---- ManualWatcher Interval in MilliSeconds = " + dInterval);

            CoreStaticMembers.ologger.LogToFile("Manual Watcher Interval: " + dInterval);

            // Stops a timer left over from an earlier call before replacing it, so two
            // manual-watch timers are not both running.
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Stop();
                oManualWatchTimer = null;
            }

            oManualWatchTimer = new System.Timers.Timer
            {
                Interval = dInterval
            };

            // Each call creates a fresh timer, so the handler is attached exactly once per timer
            // instance. The timer stays disabled until the main scan completes.
            oManualWatchTimer.Elapsed += new ElapsedEventHandler(oManualWatchTimer_Elapsed);

            CoreStaticMembers.ologger.LogToFile("Manual watcher timer created, not started");
        }

        public void vStopManualWatcher()
        {
            // Does nothing when no timer was created. Otherwise the timer is disabled, disposed
            // and dropped, so a later scan-completed event finds null and enables nothing.
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Enabled = false;
                oManualWatchTimer.Dispose();
                oManualWatchTimer = null;
            }
        }


        void oManualWatchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timer callbacks run on thread-pool threads, so the culture is set at the start of
            // every tick rather than once.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            // Reloads the rules, restarts the populator and disables this timer. The timer only
            // runs again after the next main scan completes.
            vStartManualWatcherNow();

            double dInterval = oSettings._Configurations.FullScanInterval;

            dInterval = dInterval * 60 * 1000;
            // Re-reads `FullScanInterval` on every tick, so a changed setting applies to the next
            // countdown without rebuilding the timer.
            oManualWatchTimer.Interval = dInterval;
        }

        //Called from Worker Thread.
        public void ReloadColdStorageRules()
        {
            // Dereferences `m_currentBM` directly, so it requires the worker in
            // `InitializeAndStartBackup` to have created the engine. The same holds for the
            // neighbouring reload, cache-destination, queue, watcher and count forwards.
            m_currentBM.ReloadColdStorageRules();
        }

        //Called from Worker Thread.
        public void ReloadExtensionsList()
        {
            m_currentBM.ReloadExtensionsList();
        }

        //Called from Worker Thread.
        public void vChangeBackupCacheDestination()
        {
            m_currentBM.vChangeBackupCacheDestination();
        }

        public void vResetCompressorBackupDestination(bool bIsCSEDestination, CSEStatus enumCurrentStatus = CSEStatus.Stopped)
        {
            // Does nothing before an engine exists. Only `bIsCSEDestination` is passed on to the
            // engine.
            if (m_currentBM != null)
            {
                m_currentBM.vResetCompressorBackupDestination(bIsCSEDestination);
            }
        }

        //Called from Worker Thread.
        public void AddQueueItems(Dictionary<string, Dalvonia.BackupManager.ItemType> AddedItems)
        {
            m_currentBM.AddQueueItems(AddedItems);
        }

        public void ReloadFilters()
        {
            // Re-reads the auto-exclude and filter XML into the shared handler. Then the engine's
            // field is pointed at the handler's current list, so both refer to the same list after
            // the reload.
            m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();            
            m_currentBM._autoExcludeAndFiltersPaths = m_currentIncludeHandler._autoExcludeAndFiltersPaths;
        }

        public void RestartWatcher(bool bForceAddDrives = false)
        {
            // `bForceAddDrives` is passed straight to the engine's watcher restart.
            m_currentBM.RestartWatcher(bForceAddDrives);
        }

        public int GetBackupCountSoFar(bool resetCount)
        {
            // `resetCount` is passed through, so the engine decides whether reading the count also
            // clears it.
            return m_currentBM.GetBackupCountSoFar(resetCount);
        }

        //Called from UI
        public void SendFailedFiles()
        {
            // Requires an initialized engine, like the other unchecked forwards.
            m_currentBM.SendFailedFiles();
        }
        
        #region ..  Pending Files   ...
        //Called from UI
        public BackupManagerStatus GetBackupManagerStatus()
        {
            // Flags are checked in a fixed order and the first match wins. The database load comes
            // first because no engine exists yet during the first load, and Paused outranks
            // Running. For example, an engine that is both paused and processing reports `Paused`;
            // one with no flag set falls through to `Running`.
            if (bLoadingDBStarted == true)
            {
                return (BackupManagerStatus.Scanning);
            }

            if (m_currentBM == null)
            {
                // No engine after the database load means initialization has not reached engine
                // creation, or it failed.
                return (BackupManagerStatus.WaitingFOrNextSchedule);
            }

            if (m_currentBM.bBackupManagerPaused == true)
            {
                return (BackupManagerStatus.Paused);
            }

            if (m_currentBM.bProcessingStarted == true)
            {
                return (BackupManagerStatus.Running);
            }

            if (m_currentBM.bScanningStarted == true)
            {
                return (BackupManagerStatus.Scanning);
            }

            if (m_currentBM.bBackupManagerWaiting == true)
            {
                return (BackupManagerStatus.WaitingFOrNextSchedule);
            }

            if (m_currentBM.bBackupManagerAbortedStatus == true)
            {
                return (BackupManagerStatus.Aborted);
            }

            
            if (m_currentBM.bBackupManagerSoftAbortedStatus == true)
            {
                return (BackupManagerStatus.SoftAborted);
            }

            // Default when the engine raises none of the checked flags.
            return (BackupManagerStatus.Running);
        }
        
        public void vStartManualWatcherNow()
        {
            try
            {
                // The reload must run in this order: policy rules, then auto-exclude and filters,
                // then `MergeRules`, which combines what the first two calls loaded. The handler
                // is then handed to the populator so the next scan uses the merged rules.
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... BEGIN Reload DataXML and Filters and Auto Exlude  ", LogActionStatus.Information);

                //Reload the policy and auto exclude and filters list
                m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                m_currentIncludeHandler.MergeRules();
                m_currentBM.oFilesPopulator.m_currentIncludeHandler = m_currentIncludeHandler;

                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... END Reload DataXML and Filters and Auto Exlude  ", LogActionStatus.Information);
            }
            catch (System.Exception ex)
            {
                // A failed reload is only logged. The populator below still restarts with whatever
                // rules the handler holds.
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ...    Excpetion :::  " + ex.Message, LogActionStatus.Information);
            }

            // Runs outside the try, so the populator restarts even when the reload threw.
            m_currentBM.oFilesPopulator.Start(false);
            // Leaves the timer off until `MainScannerCompletedEvent` enables it again. Because
            // enabling restarts the countdown, the next full scan is counted from the end of this
            // scan.
            oManualWatchTimer.Enabled = false;
         }
        
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            // Returns an empty list when the backup list does not exist yet. On an exception it
            // returns whatever was collected before the failure.
            List<PendingViewItem> lstPending = new List<PendingViewItem>();
            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return lstPending;
                }
                if (m_backupList.eventWaitForBulkProcessing != null)
                {
                    // `eventWaitForBulkProcessing` is held reset for the whole walk and set again
                    // in `finally`, so it ends signaled even if the walk throws.
                    m_backupList.eventWaitForBulkProcessing.Reset();
                }
                List<string> lstTempPending = new List<string>();
                PendingReason enumPendingReason = PendingReason.NotBackedUp;

                int nCountTotal = m_backupList.GetCount();

                BackupItem item = null;
                // Walks the list with a first/next cursor. Each call also reports the item's
                // pending reason through the out parameter.
                item = m_backupList.FetchFirstWithReason(out enumPendingReason);

                while (item != null)
                {
                    string sFileName = item.fsiFile.FullName;

                    // An empty filter accepts every path. Otherwise `WildcardMatch.IsLike`
                    // decides, and the cursor must be advanced before `continue`, or the loop
                    // would revisit the same item forever.
                    if (!string.IsNullOrEmpty(filter) && !WildcardMatch.IsLike(filter, sFileName, false))
                    {
                        item = m_backupList.FetchNextWithReason(out enumPendingReason);
                        continue;
                    }

                    PendingViewItem pItem = new PendingViewItem(sFileName, enumPendingReason);

                    //check for dublicate items.
                    if (lstPending.FindAll(p => p.Path.CompareTo(sFileName) == 0).Count == 0)
                    {
                        // The cap is checked only for paths not already collected, so the result
                        // holds at most 1000 distinct paths. The 1001st new path ends the walk.
                        // The duplicate test above scans the whole result for every item.
                        if (lstPending.Count >= 1000)
                        {
                            break;
                        }

                        lstPending.Add(pItem);
                        lstTempPending.Add(sFileName);
                    }

                    item = m_backupList.FetchNextWithReason(out enumPendingReason);
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("lstGetPendingFilesList Exception ....  " + ex.Message, LogActionStatus.Information);
            }
            finally
            {
                if (m_backupList != null && m_backupList.eventWaitForBulkProcessing != null)
                {
                    m_backupList.eventWaitForBulkProcessing.Set();
                }
            }

            return lstPending;

        }
        //Called from UI.
        public void vSkipFileFromPendingList(List<string> sFilePaths)
        {
            // Drops the paths from the pending list and aborts them in the engine with `false`.
            // Unlike `vRemoveFileFromBackup`, it writes no exclude entries and starts no online
            // removal.
            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... BEGIN REMOVE FILES ", LogActionStatus.Information);

            m_backupList.vBulkRemove(sFilePaths);

            m_currentBM.vAbrotFile(sFilePaths, false);

            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... END REMOVE FILES ", LogActionStatus.Information);
        }
        //Called from UI
        public void vPassDeletedFiles(List<string> sFilePath)
        {
            // Ignored before an engine exists. Otherwise the engine's web-deleted-files handler
            // receives the list as given.
            if (m_currentBM != null)
            {
                m_currentBM.OnlineHandler_WebDeletedFilesCompleteEvent(sFilePath);
            }
        }

        //Called from UI.
        public void vRemoveFileFromBackup(Dictionary<string, ItemType> Items, bool bAddToAutoExclude = true, bool bRemoveOnline = true)
        {

            // The hybrid database is opened only when its file exists, hybrid backup is enabled
            // and a hybrid folder is set. `ForceCommitTransactions` flushes pending writes before
            // any record is deleted, and `finally` always disconnects it.
            HybridDBManager oHybridDBManager = null;

            try
            {
                Settings oSettings = Settings.GetInstance();
                if (File.Exists(oSettings._DalvoniaPaths.HybridDBPath) &&
                    oSettings._Configurations.EnbaleHybridBackup &&
                    !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                {
                    oHybridDBManager = new HybridDBManager(oSettings._DalvoniaPaths.HybridDBPath);
                }
                if (oHybridDBManager != null)
                {
                    oHybridDBManager.ConnectDB();
                    oHybridDBManager.CheckInitWriters();
                    oHybridDBManager.ForceCommitTransactions(true);
                }

                // `lstPath` collects everything to abort, drop and exclude, including expanded
                // directory contents. `lstFiles` keeps only the requested keys for online removal,
                // and `lstExtendedPath` keeps the directories whose subtree overlays are cleared
                // at the end.
                List<string> lstPath = new List<string>();
                List<string> lstExtendedPath = new List<string>();
                List<string> lstFiles = new List<string>();

                foreach (string sPath in Items.Keys)
                {
                    if (Items[sPath] == ItemType.TypeFile)
                    {
                        lstPath.Add(sPath);
                        lstFiles.Add(sPath);

                        //Hybrid code below.
                        if (oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                        {
                            // The local hybrid copy mirrors the source path without its colon
                            // under the hybrid folder. For example, `C:\Docs\a.txt` with folder
                            // `D:\Hybrid` becomes `D:\Hybrid\C\Docs\a.txt`. Leading separators are
                            // trimmed so `Path.Combine` does not discard the folder.
                            string sDrivePathReplaced = sPath.Replace(":", "");

                            string localFullLocation = Path.Combine(oSettings._Configurations.HybridBackupFolder, sDrivePathReplaced.TrimStart('\\', '/'));
                            if (!File.Exists(localFullLocation))
                            {
                                // When the plain copy is absent, the compressed `.zip` name is
                                // deleted instead.
                                localFullLocation += ".zip";
                            }

                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid file: " + localFullLocation);
                                // A failure here is logged and skipped, so one undeletable copy
                                // does not stop the rest of the removal. The database record is
                                // deleted only after the file delete succeeds.
                                File.Delete(localFullLocation);
                                if (oHybridDBManager != null)
                                {
                                    oHybridDBManager.DeleteFile(sPath,false);
                                }
                            }
                            catch (Exception e)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid file:: ", e);
                            }

                        }
                    }
                    else
                    {
                        // With a trailing separator, the prefix test below matches only entries
                        // inside the folder. For example, `C:\Data\` does not match
                        // `C:\Database\x`.
                        string sPathPlusBS = PathHelper.AddBS(sPath);

                        lstPath.Add(sPathPlusBS);
                        lstFiles.Add(sPathPlusBS);

                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            // Scans every cached versioning record once per directory key, adding
                            // each whose path starts with the folder, compared case-insensitively.
                            foreach (KeyValuePair<ulong, VersioningInfo> pair in CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                            {
                                // Compares only the first `sPathPlusBS.Length` characters of the
                                // record's path, which makes this a prefix test with `ignoreCase`
                                // true.
                                if (string.Compare(sPathPlusBS, 0, pair.Value.m_sItemFullPath, 0, sPathPlusBS.Length, true) == 0)
                                {
                                    lstPath.Add(pair.Value.m_sItemFullPath);
                                }
                            }
                        }

                        List<string> files = new List<string>();
                        // `lstPath` is passed by ref, so `RemoveDirectoryListing` works on the
                        // same list that is aborted, removed and excluded below.
                        m_backupList.RemoveDirectoryListing(sPathPlusBS, ref lstPath);

                        lstExtendedPath.Add(sPathPlusBS);

                        if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                        {
                            // Overlays are cleared only when both shell handlers exist. The
                            // separator is trimmed so the folder's own path is used.
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(sPathPlusBS.TrimEnd('\\'));
                            CoreStaticMembers.oShellNotifyHandler.vRemoveItem(sPathPlusBS.TrimEnd('\\'),false);
                        }

                        if (oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                        {
                            string sDrivePathReplaced = sPathPlusBS.Replace(":", "");

                            string localFullLocation = Path.Combine(oSettings._Configurations.HybridBackupFolder, sDrivePathReplaced.TrimStart('\\', '/'));

                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid Directory: " + localFullLocation);
                                // The directory is emptied first because `Directory.Delete`
                                // without the recursive flag throws on a non-empty directory. Any
                                // failure is logged and the loop goes on to the next key.
                                PathHelper.EmptyDirectory(localFullLocation);
                                Directory.Delete(localFullLocation);
                                if (oHybridDBManager != null)
                                {
                                    oHybridDBManager.DeleteFile(sDrivePathReplaced, true);
                                }
                            }
                            catch (Exception e)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid Directory:: ", e);
                            }
                        }
                    }
                }

                // An empty request produces no aborts, no removals, no exclude writes and no
                // online calls.
                if (lstPath.Count > 0)
                {
                    // Running work for these paths is aborted before the entries leave the pending
                    // list.
                    m_currentBM.vAbrotFile(lstPath, true);

                    m_backupList.vBulkRemove(lstPath);

                    if (bAddToAutoExclude)
                    {
                        // Adds every collected path, including expanded folder contents, as
                        // exclude entries when `bAddToAutoExclude` is true.
                        DataXMLGenerator oGenerator = new DataXMLGenerator(false);
                        oGenerator.vAddExcludeFile(lstPath);
                    }
                    if (bRemoveOnline)
                    {
                        // Only the requested keys (`lstFiles`) go to online removal, not the
                        // expanded versioning paths.
                        m_currentBM.vStartOnlineManagerRemoveThread(lstFiles);
                    }

                    foreach (string extendedPath in lstExtendedPath)
                    {
                        // Walks each removed folder's subdirectories to clear their overlays,
                        // since above only the folder itself was cleared.
                        UpdateRemovedDirectoriesOverlay(extendedPath);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Excpetion removing file from backup: ", ex);
            }
            finally
            {
                if (oHybridDBManager != null)
                {
                    // Runs on success and on failure, closing the connection opened at the start.
                    oHybridDBManager.DisconnectDB();
                    oHybridDBManager = null;
                }
            }
        }

        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            try
            {
                // Walks the tree with an explicit stack instead of recursion, so deep trees do not
                // grow the call stack. The start folder itself is not touched here, only the
                // folders below it.
                Stack<string> dirsToScan = new Stack<string>(20);

                dirsToScan.Push(sDirectory);

                while (dirsToScan.Count > 0)
                {
                    string currentDir = dirsToScan.Pop();

                    string[] subDirs;
                    try
                    {
                        // Folders that vanish or deny listing are skipped together with their
                        // subtree.
                        subDirs = Directory.GetDirectories(currentDir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string str in subDirs)
                    {
                        try
                        {
                            DirectoryInfo info = new DirectoryInfo(str);

                            //Skip hard links
                            if ((info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            {
                                // For an accessible reparse point, the overlay is cleared for its
                                // target path. An inaccessible one is skipped entirely and not
                                // pushed. An error while resolving is logged, and the link's own
                                // path is used.
                                try
                                {
                                    if (JunctionPoint.IsReparsePointAccessible(str))
                                    {
                                        //replace the reference directory info with the one including the NTFS target
                                        string target = JunctionPoint.GetTarget(str, true);
                                        if (!string.IsNullOrEmpty(target))
                                        {
                                            // Only the overlay call uses the resolved target. The
                                            // stack below still receives the link path `str`.
                                            info = new DirectoryInfo(target);
                                        }
                                    }
                                    else
                                    {
                                        //skip paths with inaccessible reparse points
                                        continue;
                                    }
                                }
                                catch (Exception e)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + info.FullName, LogActionStatus.Information, LogActionType.IGNORE);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Information, LogActionType.IGNORE);
                                }
                            }

                            // Clearing is skipped when either shell handler is missing, but the
                            // walk still descends.
                            if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(info.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(info.FullName, false);
                            }
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + str, LogActionStatus.Information, LogActionType.IGNORE);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Information, LogActionType.IGNORE);
                        }
                        // Pushed even when the overlay step failed, so enumeration still continues
                        // below that folder.
                        dirsToScan.Push(str);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything that escapes the per-folder handlers and ends the whole walk
                // after logging.
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Information, LogActionType.IGNORE);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Information, LogActionType.IGNORE);
            }
        }

        //Called from UI.
        public void vRemoveFileFromBackup(List<string> sFilePaths)
        {

            // Takes plain paths only: no hybrid cleanup and no folder expansion. It always writes
            // exclude entries and starts online removal. This overload drops the entries from the
            // list before aborting them.
            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... BEGIN REMOVE FILES ", LogActionStatus.Information);

            m_backupList.vBulkRemove(sFilePaths);

            m_currentBM.vAbrotFile(sFilePaths, true);

            DataXMLGenerator oGenerator = new DataXMLGenerator(false);
            oGenerator.vAddExcludeFile(sFilePaths);

            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... END REMOVE FILES ", LogActionStatus.Information);
            m_currentBM.vStartOnlineManagerRemoveThread(sFilePaths);
          
            
        }
        #endregion
        void vStartScheduler()
        {
            try
            {
                // The first delay is the time left until the last finish plus the interval. For
                // example, a finish at 10:00 with 30 minutes and now 10:20 gives 600,000 ms. At
                // 10:45 the result is negative, so the full 30 minutes is used.
                TimeSpan oTimeSpan = m_currentBM.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval) - DateTime.Now;
               
                double dtInterval=oTimeSpan.TotalMilliseconds;

                dTimerInterval = (dtInterval < 0 ? dSettingsInterval : dtInterval);                

                CoreStaticMembers.ologger.LogToFile("Settings Interval : " + dSettingsInterval / 60.0 / 1000.0 + " LastBackupDate : " + m_currentBM.dtiBackupFinishTime + " Schedule Interval : " + dTimerInterval / 60.0 / 1000.0, LogActionStatus.Information);

                oSchedulerTimer.Interval = dTimerInterval;
                // Removing a handler that is not attached does nothing, so this remove-then-add
                // keeps exactly one handler across repeated calls.
                oSchedulerTimer.Elapsed -= new ElapsedEventHandler(oSchedulerTimer_Elapsed);
                oSchedulerTimer.Elapsed += new ElapsedEventHandler(oSchedulerTimer_Elapsed);
                // From here the scheduler tick re-arms the timer itself after each elapse.
                oSchedulerTimer.Enabled = true;

            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("vStartScheduler Excpetion .... Ex .Message : " + ex.Message, LogActionStatus.Information);
            }
        }

        private void CheckCacheFolders()
        {
            Settings oSettings = Settings.GetInstance();
            // Reloads the configuration first, so the folder paths checked below come from the
            // current config file.
            oSettings.LoadConfigXML(null, false, false);
            CoreStaticMembers.ologger.LogToFile("Current Cache Folder: " + Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
            // The custom cache folder is handled only when one is configured. A missing one is
            // created and its parent is marked hidden.
            if (!string.IsNullOrEmpty(Settings.GetInstance()._Configurations.CacheFolder))
            {
                if (!Directory.Exists(Settings.GetInstance()._Configurations.CacheFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(Settings.GetInstance()._Configurations.CacheFolder);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._Configurations.CacheFolder);
                    }

                    // `GetParent` returns null for a root, which skips the hidden step.
                    DirectoryInfo outer = Directory.GetParent(Settings.GetInstance()._Configurations.CacheFolder);
                    if (outer != null && !string.IsNullOrEmpty(outer.FullName))
                    {
                        // `CreateDirectory` returns the existing folder's info when it is already
                        // there. Unlike the create above, this step is not wrapped, so an
                        // exception here ends `InitializeAndStartBackup`'s worker through its
                        // catch.
                        var dirInfo = Directory.CreateDirectory(outer.FullName);
                        dirInfo.Attributes |= FileAttributes.Hidden;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._Configurations.CacheFolder);
                }
            }

            // Every working folder from here on follows the same pattern: create it if missing,
            // log a failure instead of throwing, or log that it exists.
            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.OnlineTempPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.OnlineTempPath);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RAWImagesCach))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RAWImagesCach);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.RAWImagesCach);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.RAWImagesCach);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.VSSCache))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.VSSCache);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.VSSCache);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.VSSCache);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.CESTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.CESTempFolder);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.CESTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.CESTempFolder);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.CESSignTemp))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.CESSignTemp);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.CESSignTemp);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.CESSignTemp);
            }

            if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp))
            {
                try
                {
                    Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp);
            }
        }

        /// <summary>
        /// Read and replaced only under `_backupThreadLock`, together with the teardown of the
        /// engine it built.
        /// </summary>
        Thread _backupThread = null;
        /// <summary>
        /// Cleared when `InitializeAndStartBackup` begins and set only as the last step of a
        /// successful worker run.
        /// </summary>
        public bool BackupInitialized = false;
        public bool BackupInitializationInProgress = false;
        private readonly object _backupThreadLock = new object();

        public bool IsBackupInitialized()
        {
            lock (_backupThreadLock)
            {
                // A finished initialization or an ongoing database load both count, but only while
                // an engine object exists. During a first load that object is still null, so the
                // result is false.
                return (BackupInitialized || bLoadingDBStarted) && m_currentBM != null;
            }
        }

        private void OnDBLoadCount(int count)
        {
            lock (_countLock)
            {
                // Sends a status whose only meaningful field is the number of records loaded so
                // far, so the UI can show load progress. All other fields are zeroed or set to
                // minimum.
                BackupStatus oBackupStatus = new BackupStatus();
                oBackupStatus.bPendingCountLimitReached = false;
                oBackupStatus.nPendingFilesCount = 0;
                oBackupStatus.enumCurrentPLevel = ProtectionLevel.Normal;
                oBackupStatus.dtiNextBackupRun = DateTime.MinValue;
                oBackupStatus.dtiLastBackupRun = DateTime.MinValue;
                oBackupStatus.nTotalFileBackedUp = count;
                oBackupStatus.dSpeedinBytes = 0;

                m_currentBM_BackupManagerSendUIStatusEvent(oBackupStatus);
            }

        }

        public void InitializeAndStartBackup(ScanType scanType)
        {
            BackupInitialized = false;
            // `BackupInitialized` is already cleared before the deactivation check, so a
            // deactivated product reports not initialized and starts nothing.
            CoreStaticMembers.ologger.LogToFile("Current logical Cores : " + CoreStaticMembers.oSettings.NumberofCPUCores, LogActionStatus.Information);
            CoreStaticMembers.ologger.LogToFile("********************* Initialize and start backup *********************************************");

            if (Settings.GetInstance()._State == Settings.ActivationState.Deactivated)
            {
                return;
            }

            // The lock makes teardown of the previous thread and creation of the new one a single
            // step against concurrent calls.
            lock (_backupThreadLock)
            {
                if (_backupThread != null)
                {
                    if (_backupThread.IsAlive)
                    {
                        try
                        {
                            if (m_currentBM != null)
                            {
                                // `StopCurrentBackup(false, false)` also stops the CPU listeners
                                // and shell notifications and resets both ready events.
                                StopCurrentBackup(false, false);
                            }

                            // `Abort` raises a `ThreadAbortException` in the old worker and `Join`
                            // waits for that thread to end. Errors from either are ignored.
                            _backupThread.Abort();
                            _backupThread.Join();
                        }
                        catch
                        {

                        }
                    }

                    if (m_currentBM != null)
                    {
                        try
                        {
                            // The engine is stopped even when the old thread had already ended,
                            // and then dropped so the worker builds a fresh one.
                            m_currentBM.Stop(false, true);
                            m_currentBM = null;
                        }
                        catch
                        {

                        }
                    }
                    _backupThread = null;
                }
                bool bStart = true;
                // The method returns as soon as the thread starts. Callers learn of completion
                // through `IsBackupInitialized` or `eventCompressorSettingsLoaded`.
                _backupThread = new Thread(delegate()
                {
                    try
                    {
                        // Same per-thread culture setting as in the timer callbacks.
                        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                        CoreStaticMembers.ologger.LogToFile("***************************** New Backup Thread ***********************************");

                        //Start Loading Version DB
                        bLoadingDBStarted = true;

                        LanreNor.BackupProgressInfo oProgressInfo = new LanreNor.BackupProgressInfo();
                        oProgressInfo.enumProgressState = LanreNor.BackupProgressState.Scanning;
                        // Reports `Scanning` while the versioning database loads.
                        _SendBackupProgress(oProgressInfo);

                        CoreStaticMembers.ologger.LogToFile("Loading Data Base Start ...", LogActionStatus.Success);
                        // Records whether the database file already existed, and passes that to
                        // the versioning manager's constructor.
                        bool bDBCreated = File.Exists(CoreStaticMembers.oSettings.DataBasePath);
                        CoreStaticMembers.oVersioningManager = new DBVersioningManager(CoreStaticMembers.oSettings.DataBasePath, bDBCreated);

                        // Subscribed before `DeserializeFrom`, so record counts raised during the
                        // load reach `OnDBLoadCount` and the UI.
                        CoreStaticMembers.oVersioningManager.LoadCounterEvent += OnDBLoadCount;

                        CoreStaticMembers.oVersioningManager.DeserializeFrom(CoreStaticMembers.oSettings.DataBasePath);
                        // Blocks this worker until the versioning manager finishes processing the
                        // loaded data, before any rules or engine are built.
                        CoreStaticMembers.oVersioningManager.WaitTillProcessingFinish();

                        CoreStaticMembers.ologger.LogToFile("Loading Data Base End ...", LogActionStatus.Failure);
                        //end loading version DB
                        bLoadingDBStarted = false;

                        // Runs after the load flag is cleared. Until the engine exists,
                        // `GetBackupManagerStatus` reports `WaitingFOrNextSchedule`.
                        CheckCacheFolders();

                        // Fresh list and rule handler on every initialization, and both are shared
                        // with the engine created below.
                        m_backupList = new BackupList();

                        m_currentIncludeHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);

                        // Same order as the manual rescan reload: policy rules, then auto-exclude
                        // and filters, then the merge, then the extensions list.
                        m_currentIncludeHandler.vGenerateRulesFromDataXMl();

                        m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();

                        m_currentIncludeHandler.MergeRules();

                        m_currentIncludeHandler.vReadExtenstionsFromDataXML();

                        // Copies `Rules.xml` from the root directory when the configured rules
                        // file is missing, overwriting any file at the copy target.
                        if (!File.Exists(CoreStaticMembers.oSettings.RulesXMLFilePath) && File.Exists(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml"))
                        {
                            File.Copy(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml",
                                Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
                        }
                        // Special-rule extensions are loaded only when the rules file exists. The
                        // stream rules load either way.
                        if (File.Exists(CoreStaticMembers.oSettings.RulesXMLFilePath))
                            m_currentIncludeHandler.vFillSpecialRulesExtensions(CoreStaticMembers.oSettings.RulesXMLFilePath);
                        m_currentIncludeHandler.vLoadStreamRules();

                        // Settings document for the compressor plugin: `Root/Settings` holding
                        // buffer size, destination folder, file-name option, encryption flag and
                        // password, compression level and disk space limit.
                        XmlDocument oXmlDocument = new XmlDocument();
                        XmlNode xmlNode = oXmlDocument.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                        oXmlDocument.AppendChild(xmlNode);

                        //Create Root node
                        XmlElement RootElement = oXmlDocument.CreateElement("Root");
                        oXmlDocument.AppendChild(RootElement);

                        //Create Settings node
                        XmlElement SettingsElement = oXmlDocument.CreateElement("Settings");
                        RootElement.AppendChild(SettingsElement);

                        //Add children to Settings node.
                        XmlElement CopyBufferSize = oXmlDocument.CreateElement("CopyBufferSize");
                        // 64 * 1024 = 65,536 bytes.
                        CopyBufferSize.InnerText = (64 * 1024).ToString();
                        SettingsElement.AppendChild(CopyBufferSize);

                        XmlElement DestinationFolderPath = oXmlDocument.CreateElement("DestinationFolderPath");
                        DestinationFolderPath.InnerText = Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath;
                        SettingsElement.AppendChild(DestinationFolderPath);

                        XmlElement PreserverSourceFileName = oXmlDocument.CreateElement("PreserveSourceFileName");
                        PreserverSourceFileName.InnerText = "False";
                        SettingsElement.AppendChild(PreserverSourceFileName);

                        XmlElement IsEncrypted = oXmlDocument.CreateElement("IsEncrypted");
                        // A null password gives `False` and an empty password element. Any other
                        // value gives `True` and the value itself.
                        IsEncrypted.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                        SettingsElement.AppendChild(IsEncrypted);

                        XmlElement CompressionLevel = oXmlDocument.CreateElement("CompressionLevel");
                        CompressionLevel.InnerText = "0";
                        SettingsElement.AppendChild(CompressionLevel);

                        XmlElement EncryptionPassword = oXmlDocument.CreateElement("EncryptionPassWord");
                        EncryptionPassword.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                        SettingsElement.AppendChild(EncryptionPassword);

                        // Defaults to 100 * 1024 * 1024 = 104,857,600 bytes. A non-empty
                        // `AppConfig:DiskSpaceLimit` replaces it, and text `Convert.ToInt64`
                        // cannot parse throws into the worker's catch, ending initialization.
                        long DiskSpaceLimit = 100 * 1024 * 1024; //100MB

                        if (((string)(oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Config))) != string.Empty)
                        {
                            DiskSpaceLimit = Convert.ToInt64((oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Config)));
                        }

                        XmlElement DiskSpaceLimitElement = oXmlDocument.CreateElement("DiskSpaceLimit");
                        DiskSpaceLimitElement.InnerText = DiskSpaceLimit.ToString();
                        SettingsElement.AppendChild(DiskSpaceLimitElement);


                        //Hasher plugin parameters.
                        XmlDocument HasherDocument = new XmlDocument();
                        // Separate settings document for the hash generator plugin, with the same
                        // `Root/Settings` layout and a 1,048,576-byte buffer.
                        XmlNode hasherNode = HasherDocument.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                        HasherDocument.AppendChild(hasherNode);
                        //Create Root node
                        XmlElement hasherRootElement = HasherDocument.CreateElement("Root");
                        HasherDocument.AppendChild(hasherRootElement);

                        XmlElement hasherSettingsElement = HasherDocument.CreateElement("Settings");
                        hasherRootElement.AppendChild(hasherSettingsElement);

                        //Add children to Settings node.
                        XmlElement hasherCopyBufferSize = HasherDocument.CreateElement("CopyBufferSize");
                        hasherCopyBufferSize.InnerText = (1024 * 1024).ToString();
                        hasherSettingsElement.AppendChild(hasherCopyBufferSize);

                        XmlElement hasherIsEncrypted = HasherDocument.CreateElement("IsEncrypted");
                        hasherIsEncrypted.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                        hasherSettingsElement.AppendChild(hasherIsEncrypted);

                        XmlElement hasherEncryptionPassword = HasherDocument.CreateElement("EncryptionPassWord");
                        hasherEncryptionPassword.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                        hasherSettingsElement.AppendChild(hasherEncryptionPassword);

                        XmlElement hasherHashedEncryptionPassword = HasherDocument.CreateElement("HasedEncryptionPassWord");
                        // A null hashed password is written as an empty element instead of being
                        // left out.
                        hasherHashedEncryptionPassword.InnerText = oSettings._OnlineSettings.HashedEncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.HashedEncryptionPassword;
                        hasherSettingsElement.AppendChild(hasherHashedEncryptionPassword);

                        // Stops and drops any engine still held before the new one replaces it.
                        // Errors from that stop are ignored.
                        if (m_currentBM != null)
                        {
                            try
                            {
                                m_currentBM.Stop(false, true);
                                m_currentBM = null;
                            }
                            catch
                            {

                            }
                        }

                        // The engine shares this class's rule handler and backup list instances.
                        m_currentBM = new Dalvonia.BackupManager.BackupManager(m_currentIncludeHandler, m_backupList);
                        m_currentBM.IsFirstSchedule = bIsFirstSchedule;
                        // All engine events are wired here, before `Start` further down.
                        m_currentBM.BackupManagerCompleteEvent += new Dalvonia.BackupManager.BackupManager.BackupManagerComplete(m_currentBM_BackupManagerCompleteEvent);
                        m_currentBM.BackupManagerProgressEvent += new Dalvonia.BackupManager.BackupManager.BackupManagerProgress(m_currentBM_BackupManagerProgressEvent);
                        m_currentBM.BackupManagerSendUIStatusEvent += new Dalvonia.BackupManager.BackupManager.BackupManagerSendUIStatus(m_currentBM_BackupManagerSendUIStatusEvent);
                        m_currentBM.BackupManagerErrorOcurredEvent += new Dalvonia.BackupManager.BackupManager.BackupManagerErrorOcurred(m_currentBM_BackupManagerErrorOcurredEvent);
                        m_currentBM.BackupManagerBackupManagerUserFlagsUpdatedEvent += new Dalvonia.BackupManager.BackupManager.BackupManagerUserFlagsUpdated(m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent);
                        m_currentBM.MainScannerCompletedEvent += new Dalvonia.BackupManager.BackupManager.ScannerCompleted(m_currentBM_MainScannerCompletedEvent);
                        m_currentBM.WebDeletedfilesRecievedEvent += new Dalvonia.BackupManager.BackupManager.DeletedFilesFromWebRecieved(m_currentBM_WebDeletedfilesRecievedEvent);
                        m_currentBM.CheckCache += new Dalvonia.BackupManager.BackupManager.CheckCacheDelegate(m_currentBM_CheckCache);

                        // Each plugin is paired with the settings document built above for it.
                        m_currentBM.CompressorBackupPlugin = new Dalvonia.BackupManager.FileCompressor();
                        m_currentBM.CompressorPluginSettings = oXmlDocument;

                        m_currentBM.HashGeneratorBackupPlugin = new Dalvonia.BackupManager.FilesHashGenerator();
                        m_currentBM.HashGeneratorPluginSettings = HasherDocument;

                        // Hands the engine the handler's exclude and filter list and search
                        // directories. `ReloadFilters` updates the list reference later.
                        m_currentBM._autoExcludeAndFiltersPaths = m_currentIncludeHandler._autoExcludeAndFiltersPaths;
                        m_currentBM.m_searchDirectories = m_currentIncludeHandler.m_searchDirectories;
                        CoreStaticMembers.ologger.LogToFile("DBFile Exist : bDBCreated :" + bDBCreated, LogActionStatus.Information);

                        // Signals that the plugin settings are attached, even though the engine
                        // has not started yet.
                        eventCompressorSettingsLoaded.Set();

                        m_currentBM.dtiBackupStartTime = System.DateTime.Now;
                        // In both modes `eventRunBackupNow` is set, so the first run starts
                        // without waiting. Interval mode stores the gap in milliseconds on both
                        // the engine and this class (60 minutes gives 3,600,000) and then arms the
                        // timer.
                        if (oSettings._Configurations.EnableBackupInterval)
                        {
                            //Set it to true so it won't wait for the first scheduled run
                            m_currentBM.eventRunBackupNow.Set();
                            // `BackupInterval` is in minutes.
                            m_currentBM.dSettingsInterval = dSettingsInterval = oSettings._Configurations.BackupInterval * 60 * 1000;//MiliSec
                            vStartScheduler();
                        }
                        else
                        {
                            // the Task Scheduler starts the engine when the backup is due: it runs now
                            m_currentBM.eventRunBackupNow.Set();
                            // Outside interval mode, the next and last run times come from the
                            // Windows Task Scheduler. A failure leaves the engine's values as they
                            // were.
                            try
                            {
                                m_currentBM.dtiNextBackupTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                m_currentBM.dtiBackupFinishTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerLastRun();
                            }
                            catch
                            {

                            }
                        }
                        // Starts the engine only after every field, plugin, event and schedule
                        // setting above is in place.
                        m_currentBM.Start(scanType);
                        oCPUModesHandler = new CPUModesHandler();
                        oCPUModesHandler.vIntializeWindowsEventsListiners();

                        // Reached only if nothing above threw.
                        BackupInitialized = true;
                    }
                    catch (Exception e)
                    {
                        // Clears the load flag so status stops reporting `Scanning`.
                        // `BackupInitialized` stays false.
                        CoreStaticMembers.ologger.LogException("Exception initializing Backup: ", e);
                        bLoadingDBStarted = false;
                        bStart = false;
                    }
                });
                if (bStart)
                {
                    // Started inside the lock, so a concurrent call sees the new thread before it
                    // can replace it.
                    _backupThread.Start();
                }
            }
        }

        void m_currentBM_CheckCache()
        {
            // Re-raised only when someone subscribed, as with the deletion and flag events below.
            if (CheckCache != null)
            {
                CheckCache();
            }
        }

        void m_currentBM_WebDeletedfilesRecievedEvent(List<string> lstWebDeletedfiles)
        {
            if (_DeletedFilesFromWebRecievedEvent != null)
            {
                _DeletedFilesFromWebRecievedEvent(lstWebDeletedfiles);
            }
        }

        void m_currentBM_MainScannerCompletedEvent()
        {
            // Starts the manual-watch countdown each time a main scan finishes. Nothing happens if
            // `vInitializeManualWatcher` was never called.
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Enabled = true;
            }
        }

        void m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent(int nFlags)
        {
            if (_UserFlagsUpdated != null)
            {
                _UserFlagsUpdated(nFlags);
            }
        }

        private bool bCheckForAbortStatus()
        {
            // True only when an engine exists and reports itself aborted.
            if (m_currentBM != null && m_currentBM.bBackupManagerAborted == true)
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", LogActionStatus.Failure);

                return (true);
            }

            return (false);
        }

        public bool IsBackupRunning()
        {
            // Reflects the last scheduler tick, not the engine's live state.
            return (m_bIsBackupRunning);
        }

        public void DumpPendingFiles()
        {
            // The engine calls here are no-ops before initialization.
            if (m_currentBM != null)
            {
                m_currentBM.DumpPendingFiles();
            }
        }

        public void VerifyBlockLevelFilesStorage()
        {
            if (m_currentBM != null)
            {
                m_currentBM.VerifyBlockLevelFilesStorage();
            }
        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfo info, ColdStorageValidator coldVal)
        {
            if (m_currentBM != null)
            {
                m_currentBM.VerifyBlockLevelSingleFileStorage(info, coldVal);
            }
        }

        public void StopCurrentBackup(bool bErrorAbort, bool bStopFromCSE = false)
        {
            // Order: stop the CPU listeners, stop the engine, stop shell notifications on a normal
            // stop, mark the engine finished, then reset the events.
            if (oCPUModesHandler != null)
            {
                oCPUModesHandler.vStopWindowsEventsListiners();
            }

            if (m_currentBM != null)
            {
                // The flags are passed through unchanged.
                m_currentBM.Stop(bErrorAbort, bStopFromCSE);
            }

            if (!bErrorAbort && CoreStaticMembers.oShellNotifyHandler != null)
            {
                CoreStaticMembers.oShellNotifyHandler.vStopShellNotifyHandler();
            }

            if (m_currentBM != null)
            {
                // Marking the engine finished makes the next scheduler tick take the rescheduling
                // branch and count the next run from `dtiBackupFinishTime`.
                m_currentBM.bBackupManagerFinished = true;
            }
            if (!bStopFromCSE && !bErrorAbort)
            {
                eventBackupInitilaized.Reset();
            }
            // A normal stop resets both the shared ready event and
            // `eventCompressorSettingsLoaded`, so later pause and run-now calls block until a
            // resume or re-initialization sets them. An error abort leaves both events and shell
            // notifications as they are.
            if (!bErrorAbort)
            {
                eventBackupInitilaized.Reset();
                eventCompressorSettingsLoaded.Reset();
            }
        }

        public void PauseCurrentBackup()
        {
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... BEGIN  ", LogActionStatus.Information);
            // Blocks until `eventBackupInitilaized` is signaled and consumes that signal. It is
            // not set again here, so later pause or run-now calls wait until
            // `ResumeCurrentBackup`.
            eventBackupInitilaized.WaitOne();
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  PauseCurrentBackup ... AFTER WAIT ONE ()  ", LogActionStatus.Information);
            if (m_currentBM != null)
            {
                m_currentBM.Pause();
            }
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... END  ", LogActionStatus.Information);
        }

        public void ResumeCurrentBackup(bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... BEGIN  ", LogActionStatus.Information);
            
            if (m_currentBM != null)
            {
                // The engine resumes with `true` and the caller's CSE flag.
                m_currentBM.Resume(true, bResumeFromCSE);
            }

            if (oCPUModesHandler == null)
            {
                oCPUModesHandler = new CPUModesHandler();
            }

            // Creates the CPU handler if needed and restarts its listeners, which
            // `StopCurrentBackup` stopped.
            oCPUModesHandler.vIntializeWindowsEventsListiners();
           
            // Releases one waiter blocked on the shared ready event, or leaves it signaled for the
            // next caller.
            eventBackupInitilaized.Set();

            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... END  ", LogActionStatus.Information);
        }

        public void vHandleDeviceChange(ref Message m)
        {
            if (m_currentBM != null)
            {
                // Passes the Windows Forms message by ref to the engine unchanged.
                m_currentBM.vHandleDeviceChange(ref m);
            }
        }

        public DateTime WhenNextBackup()
        {
            return (default(DateTime));
        }

        public void vRunBackupNow()
        {
            if (eventBackupInitilaized != null)
            {
                // Waits for and consumes the ready signal, so a run-now during a pause blocks
                // until resume. The signal is restored at the end.
                eventBackupInitilaized.WaitOne();
            }

            if (m_currentBM != null)
            {
                m_currentBM.bRunBackupNow = true;
                // Online threads are reset unless the engine is still scanning. The run is
                // signaled in both cases.
                if (GetBackupManagerStatus() != BackupManagerStatus.Scanning)
                {
                    m_currentBM.ResetOnlineThreads();
                }
                m_currentBM.eventRunBackupNow.Set();

                // A manual run ends first-schedule mode for both this class and the engine.
                bIsFirstSchedule = false;
                m_currentBM.IsFirstSchedule = false;
                m_currentBM.dtiBackupStartTime = System.DateTime.Now;
                m_currentBM.bBackupManagerCompleted = true;
            }

            if (eventBackupInitilaized != null)
            {
                // Restores the signal consumed at the start, so later pause or run-now calls are
                // not blocked.
                eventBackupInitilaized.Set();
            }
        }



        public event HybridReindexProgressDelegate HybridReindexProgressEvent;
        public void ReIndexHybridBackup()
        {
            // Logs and returns when there is no engine.
            if (m_currentBM == null)
            {
                CoreStaticMembers.ologger.LogError("Backup Manager is not initialized, aborting");
                return;
            }

            try
            {
                // Removing before adding keeps a single subscription when re-indexing is started
                // more than once.
                m_currentBM.HybridReindexProgressEvent -= HybridReindexProgressCallBack;
                m_currentBM.HybridReindexProgressEvent += HybridReindexProgressCallBack;
                m_currentBM.StartHybridReIndex();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception during Hybrid Re-Indexing", e);
            }
        }

        public bool IsAnyItemFailed()
        {
            // Reports no failures before initialization.
            if (m_currentBM == null)
            {
                return false;
            }
            return m_currentBM.IsAnyItemFailed();
        }

        public void AbortHybridReIndexing()
        {
            if (m_currentBM != null)
            {
                m_currentBM.AbortHybridReIndexing();
            }
        }

        private void HybridReindexProgressCallBack(int Progress, long totalFiles, long totalSize)
        {
            // Exceptions thrown by subscribers are swallowed here, so they never return into the
            // engine's re-index code.
            try
            {
                if (HybridReindexProgressEvent != null)
                {
                    HybridReindexProgressEvent(Progress, totalFiles, totalSize);
                }
            }
            catch (Exception e)
            {
            }
        }

        void m_currentBM_BackupManagerErrorOcurredEvent(DalvoniaErrorCodes enumErroCode, string sErrorMessage)
        {
            Dictionary<string, string> oData = new Dictionary<string, string>();
            // The UI receives the message under the `ErrorMessage` key with a fixed prefix. The
            // raw message is also logged.
            oData.Add("ErrorMessage", "Error While Backing Up : " + sErrorMessage);

            CoreStaticMembers.ologger.LogError(sErrorMessage);

            _actionError(enumErroCode, oData);
        }

        void m_currentBM_BackupManagerProgressEvent(BackupProgressInfo oProgressInfo)
        {

            // Recomputed for every report, so a settings change alters the priority state at once.
            if (oSettings._DalvoniaCESConfig.CESEnabled)
            {
                enumTopPrirotyState = LanreNor.BackupProgressState.TransferFile;
            }
            else if (oSettings._Configurations.EnbaleHybridBackup)
            {
                enumTopPrirotyState = LanreNor.BackupProgressState.HybridBackup;
            }
            else
            {
                enumTopPrirotyState = LanreNor.BackupProgressState.UploadFile;
            }

            // Nothing is recorded or forwarded when no one listens.
            if (_SendBackupProgress != null)
            {
                enumLastState = oProgressInfo.enumProgressState;

                // Reports without a file name always pass. File reports pass when they are in the
                // priority state or while `bShowPreparing` is true. For example, with hybrid
                // enabled, a `HybridBackup` report is sent, stamps the time and clears
                // `bShowPreparing`. Later reports in other states are then dropped until 5 seconds
                // pass without a `HybridBackup` report, which re-arms `bShowPreparing`.
                if (!string.IsNullOrEmpty(oProgressInfo.sFileName))
                {
                    if (oProgressInfo.enumProgressState == enumTopPrirotyState ||
                        bShowPreparing == true
                        )
                    {
                        _SendBackupProgress(oProgressInfo);

                        if (oProgressInfo.enumProgressState == enumTopPrirotyState)
                        {
                            dtLastUploadingProgress = DateTime.Now;
                            bShowPreparing = false;
                        }
                    }
                    else
                    {

                        // Re-arming only sets the flag. The report that triggers it is still
                        // dropped, and the next non-priority report is the first to pass.
                        if ((DateTime.Now - dtLastUploadingProgress) >= TimeSpan.FromSeconds(5) &&
                            enumLastState != enumTopPrirotyState)
                        {
                            bShowPreparing = true;
                        }
                    }
                }
                else
                {
                    _SendBackupProgress(oProgressInfo);
                }
            }
        }

        void m_currentBM_BackupManagerCompleteEvent()
        {
            Dictionary<string, string> oData = new Dictionary<string, string>();
            // Sent under the same `ErrorMessage` key the error path uses.
            oData.Add("ErrorMessage", "Backup completed !!!");

            _actionComplete(DalvoniaErrorCodes.NoError, oData);
        }

        void m_currentBM_BackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
        {
            _SendUIStatus(oBackupStatus);
        }

        void oSchedulerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                // Accesses `m_currentBM` directly, so the timer must only run once an engine
                // exists.
                CoreStaticMembers.ologger.LogToFile("Backup Manager Finished: " + m_currentBM.bBackupManagerFinished);
                CoreStaticMembers.ologger.LogToFile("Is First Schedule: " + bIsFirstSchedule);
                CoreStaticMembers.ologger.LogToFile("Current BM soft abort: " + m_currentBM.bBackupManagerSoftAbortedStatus);                
                CoreStaticMembers.ologger.LogToFile("Current BM paused: " + m_currentBM.bBackupManagerPaused);

                // Reschedules when the last run finished, on the first tick, or after a soft
                // abort. Otherwise the run is still going and the else branch waits a full
                // interval.
                if (m_currentBM.bBackupManagerFinished || bIsFirstSchedule || m_currentBM.bBackupManagerSoftAbortedStatus)
                {
                    bIsFirstSchedule = false;
                    m_bIsBackupRunning = false;
                    m_currentBM.IsFirstSchedule = false;

                    if (m_currentBM.bBackupManagerFinished)
                    {
                        // The delay to the next tick is measured from the finish time. For
                        // example, a finish at 14:00 with 60 minutes and now 14:10 gives 50
                        // minutes. At 15:05 the result is not positive, so 60 minutes is used.
                        TimeSpan oTimeSpan = m_currentBM.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval) - DateTime.Now;
                        
                        double dtInterval = oTimeSpan.TotalMilliseconds;

                        dTimerInterval = (dtInterval <= 0 ? dSettingsInterval : dtInterval);
                    }

                    // Locks the engine's `NextRunSync` object, so the due check and the
                    // `LastHandledIntervalTime` update do not interleave with other holders of
                    // that lock.
                    lock(m_currentBM.NextRunSync)
                    {
                        // 30 sec pre-interval check
                        double dSecInterval = (m_currentBM.dtiNextBackupTime - DateTime.Now).TotalSeconds;

                        // A run is started when the engine's next run time has passed or is at
                        // most 30 seconds away. For example, 20 seconds before 15:00 the run
                        // starts now instead of one interval later.
                        if (m_currentBM.dtiNextBackupTime <= System.DateTime.Now || dSecInterval <= 30d)
                        {
                            // Set the time of last handled interval
                            m_currentBM.LastHandledIntervalTime = m_currentBM.dtiNextBackupTime;

                            // A soft-aborted engine that is not paused is resumed. Otherwise, if
                            // not paused, the online and dedup threads are reset. A paused engine
                            // gets neither, but the run is still signaled below.
                            if (m_currentBM.bBackupManagerSoftAbortedStatus)
                            {

                                if (!(m_currentBM.bBackupManagerPaused))
                                {

                                    m_currentBM.Resume(true, false);


                                }
                            }
                            else
                            {
                                if (!(m_currentBM.bBackupManagerPaused))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Resetting online threads");
                                    m_currentBM.ResetOnlineThreads();
                                    m_currentBM.ResetDedupThread();
                                }
                            }

                            m_currentBM.dtiBackupStartTime = System.DateTime.Now;
                            m_currentBM.eventRunBackupNow.Set();
                            // The finished flag is cleared so the next tick does not treat this
                            // run as complete before it ends.
                            m_currentBM.bBackupManagerFinished = false;
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Schedule Elapsed ...  Schedule Next Interval : " + (dTimerInterval / 60.0 / 1000.0), LogActionStatus.Information);

                    oSchedulerTimer.Stop();
                    // Restarts the countdown with the new delay. A non-positive value falls back
                    // to `dSettingsInterval`, because `Timer.Interval` must be greater than zero.
                    oSchedulerTimer.Interval = (dTimerInterval <= 0 ? dSettingsInterval : dTimerInterval);
                    oSchedulerTimer.Start();
                }
                else
                {
                    m_bIsBackupRunning = true;
                    // While a run is active, ticks come every full interval and only update the
                    // running flag.
                    dTimerInterval = dSettingsInterval;

                    oSchedulerTimer.Stop();
                    oSchedulerTimer.Interval = (dTimerInterval <= 0 ? dSettingsInterval : dTimerInterval);
                    oSchedulerTimer.Start();
                }
            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while oSchedulerTimer_Elapsed Ex Message " + ex.Message, LogActionStatus.Information);

                // After a failed tick the timer is restarted with the full interval, so scheduling
                // continues.
                m_currentBM.dtiBackupStartTime = System.DateTime.Now;
                oSchedulerTimer.Stop();
                oSchedulerTimer.Interval = dSettingsInterval;
                oSchedulerTimer.Start();
            }
        }        

    }
}
