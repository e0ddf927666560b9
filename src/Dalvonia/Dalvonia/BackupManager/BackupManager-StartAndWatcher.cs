/*
 * Sets up and starts one backup run: it wires the compressor and hash plugins, works out cache
 * limits, decides from the requested scan mode whether the file populator scans now, then starts
 * the background worker, the file-system watcher and several periodic timers. Once running,
 * watcher callbacks keep the shared backup list, the versioning manager, the rename and delete
 * lists and the icon overlays in step with changes on disk. Rename events are merged in a
 * dictionary keyed by the hash of each item's current path, so a chain of renames ends in one
 * entry. The cache-limit check caps the local backup cache by file count and by free disk space.
 * The destination methods rewrite the compressor plugin's settings XML and push it back to the
 * plugin.
 */
namespace Dalvonia.BackupManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Dalvonia.CommonTypes;
    using Dalvonia.DataXMlHandler;
    using Dalvonia.Versioning;
    using Dalvonia.xDeltaManager;
    using LanreNor;
    using DordeLix;
    using JalteTra;
    using static Dalvonia.Scanner;
    using System.Timers;
    using System.Net.NetworkInformation;
    using System.Windows.Forms;

    internal partial class BackupManager
    {
		/// <summary>
		/// Starts the scan process.
		/// </summary>
        /// <param name="scanType">
		/// The scan mode: continue the existing scan, reset it and scan from the beginning,
		/// or scan only when the configured scan interval has passed.
		/// </param>
		public void Start(ScanType scanType)
        {
            // The overlay notifier exists only while overlays are enabled; otherwise it is set to
            // null, so any code using it must check for null. Its interval is 20 * 1000 = 20000
            // ms.
            if (Settings.GetInstance().EnableOverlay())
            {
                CoreStaticMembers.oShellNotifyHandler = new ShellNotifyHandler();
                CoreStaticMembers.oShellNotifyHandler.ShellNotifyTimeInterval = 20 * 1000; // 20 seconds
                CoreStaticMembers.oShellNotifyHandler.vStartShellNotifyHandler();
            }
            else
            {
                CoreStaticMembers.oShellNotifyHandler = null;
            }


            /// <summary>
            /// Initial settings
            /// </summary>
            oFilesPopulator.MrePopulaterStart.Reset();
            // The populator's start event is reset first, so anything waiting on it blocks until a
            // scan decision below, or the first watcher-added file, sets it again. Handlers are
            // added with +=, so every call to Start adds one more subscription to each plugin
            // event.
            _ICompressorBackupPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
            _ICompressorBackupPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_ICompressorBackupPlugin_FileProcessingCompletedEvent);
            _ICompressorBackupPlugin.ReportedProgressEvent += new ReportProgress(_ICompressorBackupPlugin_ReportedProgressEvent);
            _ICompressorBackupPlugin.ReportedSpeedEvent += new ReportSpeed(_ICompressorBackupPlugin_ReportedSpeedEvent);
            // Both plugins get their settings XML and share the include handler's dictionary of
            // streaming-rule extensions.
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            _ICompressorBackupPlugin.DicStreamingRulesExtensionsTypes = this.oCurrentIncludeHandler.DicStreamRulesExtensions;

            // Errors from the hash plugin go to the same error handler as the compressor's. Its
            // completion, progress and speed events have their own handlers.
            _IHashGeneratorPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
            _IHashGeneratorPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_IHashGeneratorPlugin_FileProcessingCompletedEvent);
            _IHashGeneratorPlugin.ReportedProgressEvent += new ReportProgress(_IHashGeneratorPlugin_ReportedProgressEvent);
            _IHashGeneratorPlugin.ReportedSpeedEvent += new ReportSpeed(_IHashGeneratorPlugin_ReportedSpeedEvent);
            _IHashGeneratorPlugin.bSetSettings(xdoc_HashGeneratorPluginSettings);
            _IHashGeneratorPlugin.DicStreamingRulesExtensionsTypes = this.oCurrentIncludeHandler.DicStreamRulesExtensions;
            // This stays false until a scan completes, or until the no-scan branch below marks
            // population as done.
            bPopulationFinished = false;

            try
            {
                // The limit on cached file count falls back to 10000 when the setting is zero,
                // negative or can't be parsed. For example, "0" gives 10000, and "abc" throws a
                // FormatException that the catch also turns into 10000.
                MaximumAllowedCacheCount = Int64.Parse(Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.DalvoniaIConfig));
                if (MaximumAllowedCacheCount <= 0)
                {
                    MaximumAllowedCacheCount = 10000;
                }
            }
            catch (Exception)
            {
                MaximumAllowedCacheCount = 10000;
            }

            // The backup list is created only once and reused by later calls to Start.
            if (m_backupList == null)
            {
                this.m_backupList = new BackupList();
            }

            // A failure to clean the cache folders is only logged, and Start carries on.
            try
            {
                this.CleanCacheFolders();
            }
            catch (Exception Ex )
            {
                CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", Ex);
            }
            

			CoreStaticMembers.ologger.LogToFile("Checking scan options: " + scanType);

			switch (scanType)
			{
				// Continue reloads the saved list before scanning. If loading fails, it logs the
				// error and still starts the populator, which then begins from whatever the list
				// holds.
				case ScanType.Continue:
					// Resume existing scan
					if (!m_backupList.LoadFromDisk())
					{
						CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
					}
					oFilesPopulator.Start();
					this.bScanningStarted = true;
					vSendGenericUIProgress(BackupProgressState.Scanning);
					break;

				// Reset deletes the saved dump before starting, so the populator begins from an
				// empty state and not from a previous run.
				case ScanType.Reset:
					// Start a new scan
					// Delete the dumped data in order to restart the scan
					m_backupList.DeleteDumpData();
					oFilesPopulator.Start();
					this.bScanningStarted = true;
					vSendGenericUIProgress(BackupProgressState.Scanning);
					break;

				case ScanType.None:
					// Don't start a new scan
					// Load the existing count of files.
					// If the scan interval has passed since the previous scan, start a new one.

					if (!m_backupList.LoadFromDisk())
					{
						CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
					}

					CoreStaticMembers.ologger.LogToFile("Last success scan: " + Settings.GetInstance()._Configurations.LastSuccessScan.ToLongDateString());
					// MinValue means no scan has ever succeeded, so a scan starts without looking
					// at the interval.
					if (Settings.GetInstance()._Configurations.LastSuccessScan == DateTime.MinValue)
					{
						oFilesPopulator.Start();
						this.bScanningStarted = true;
						vSendGenericUIProgress(BackupProgressState.Scanning);
					}
					else
					{
						bool start = false;
                        if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                        {
                            CoreStaticMembers.ologger.LogToFile("Checking scan interval");
                            // For example, a FullScanInterval of 1440 minutes gives 86,400,000 ms.
                            // A last success 25 hours ago gives 90,000,000 ms, which is larger, so
                            // a scan starts. An elapsed time of zero or less, which happens when
                            // the stored time is not before now, also forces a scan.
                            double dblMillisecondsSinceLastScan = (DateTime.UtcNow - oSettings._Configurations.LastSuccessScan).TotalMilliseconds;
                            double dblSettingsInterval = oSettings._Configurations.FullScanInterval * 60 * 1000; // interval in minutes converted to milliseconds
                            CoreStaticMembers.ologger.LogToFile("Milliseconds since last scan: " + dblMillisecondsSinceLastScan);
                            CoreStaticMembers.ologger.LogToFile("Scan Interval in milliseconds: " + dblSettingsInterval);
                            if (dblMillisecondsSinceLastScan > dblSettingsInterval || dblMillisecondsSinceLastScan <= 0)
                            {
                                //force scanner in all the cases
                                CoreStaticMembers.ologger.LogToFile("Forcing scanner");
                                oFilesPopulator.Start();
                                this.bScanningStarted = true;
                                vSendGenericUIProgress(BackupProgressState.Scanning);
                                start = true;
                            }
                        }
						

						// When the interval setting is disabled, start stays false. The run then
						// behaves as if a scan had just finished: waiters on the populator event
						// are released, population is flagged as finished, and
						// MainScannerCompletedEvent is raised straight away.
						if (!start) // no require for scan
						{
							CoreStaticMembers.ologger.LogToFile("No scan will occur");
							// Notify that the scanning is complete.
                            this.oFilesPopulator.MrePopulaterStart.Set();
							this.bScanningStarted = false;
							this.bPopulationFinished = true;
							MainScannerCompletedEvent.Invoke();
						}
					}

					break;
			}

            // RunWorkerAsync throws when the worker is already busy. Start then returns here, so
            // the watcher, timers, counters and network subscription below are not set up for this
            // call.
            try
            {
                this.BackgroundBackup.RunWorkerAsync();
            }
            catch (Exception)
            {
                return;
            }

            /// <summary>
            /// Watcher
            /// </summary>
            oWatcher = new DordeLix();
            // A new watcher is always created and started. Its change handlers are attached only
            // when the watcher setting is on, so with it off, the watcher's events reach nothing
            // in this class.
            if (Settings.GetInstance().EnableWatcher())
            {
                oWatcher.eventFileChanged += (new DordeLixEvents.FileChangeEventDelegate(this.oWatcher_eventFileChanged));
                oWatcher.eventFolderChanged += (new DordeLixEvents.FolderChangeEventDelegate(this.oWatcher_eventFolderChanged));
                oWatcher.eventFileDeleted += (new DordeLixEvents.FileDeletedEventDelegate(this.oWatcher_eventFileDeleted));
                oWatcher.eventDriveConected += (new DordeLixEvents.DriveConnectedEventDelegate(this.oWatcher_eventDriveConected));
            }
			// The watcher gets the data XML path and the auto-exclude XML path.
			oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, false);

            // Any UI status timer left from an earlier Start is stopped before a new one replaces
            // it, so two timers never push status at once. The new one fires every 1000 ms.
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }
            oSendUIStatus = new System.Timers.Timer();
            oSendUIStatus.Interval = 1000;
            oSendUIStatus.Elapsed += new ElapsedEventHandler(oSendUIStatus_Elapsed);
            oSendUIStatus.Enabled = true;

            /// <summary>
            /// Backup Cache Folder evenet check
            /// </summary>      
            eventCahcelimitReached = new ManualResetEvent(false);
            /// <summary>
            /// Online Deleted(Version) Files
            /// </summary>

            oOnlineRenameTimer = new System.Timers.Timer();
            // The rename and delete timers each fire every 5000 ms. The watcher handlers below
            // fill _lstWatcherRenamedFiles and lstWatcherDeletedFiles between ticks.
            oOnlineRenameTimer.Interval = 5000;
            oOnlineRenameTimer.Elapsed += new ElapsedEventHandler(oRenameTimer_Elapsed);
            oOnlineRenameTimer.Enabled = true;

            oOnlineDeleteTimer = new System.Timers.Timer();
            oOnlineDeleteTimer.Interval = 5000;
            oOnlineDeleteTimer.Elapsed += new ElapsedEventHandler(oDeleteTimer_Elapsed);
            oOnlineDeleteTimer.Enabled = true;

            // The archive-upload check period is in minutes and defaults to 60 when the setting
            // can't be converted. For example, 60 gives 60 * 60 * 1000 = 3,600,000 ms.
            int nInterval = 60;
            try
            {
                nInterval = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:ArchiveUploadCheckMins", Settings.SettingsType.DalvoniaIConfig));
            }
            catch (Exception)
            {
                nInterval = 60;
            }

            CheckUploadArchiveTimer = new System.Timers.Timer();
            CheckUploadArchiveTimer.Interval = nInterval * 60 * 1000;
            CheckUploadArchiveTimer.Elapsed += new ElapsedEventHandler(OnCheckUploadArchive);
            CheckUploadArchiveTimer.Enabled = true;

            // The per-run consumed and uploaded counters start again from zero on each Start.
            this.nConsumedFilesCount = 0;
            this.nUploadedCountPerBackupRun = 0;
            // Raises the semaphore's count by nMaxEntriesSize - 1, so that many waiters can enter
            // before it blocks.
            this.oDeDupTempLimitSemaphore.Release(BackupManager.nMaxEntriesSize - 1);
            
            // calculate next backup time
            if (oSettings._Configurations.EnableBackupInterval)
            {
                // The next backup time is the last finish time plus the interval, moved forward
                // when that moment has already passed. For example, with a finish at 10:00 and a
                // 60-minute interval, the next time is 11:00; if it is already 12:30, the next
                // time becomes 13:30.
                this.dtiNextBackupTime = this.dtiBackupFinishTime.AddMilliseconds(this.dSettingsInterval);
                if (System.DateTime.Now > dtiNextBackupTime)
                {
                    this.dtiNextBackupTime = System.DateTime.Now.AddMilliseconds(this.dSettingsInterval);
                }
            }
            // The skipped-file list and all three abort flags are cleared, so a new run does not
            // inherit the previous run's abort state.
            DicSkippedFiles.Clear();
            this.bBackupManagerAbortedStatus = false;
            this.bBackupManagerSoftAbortedStatus = false;
            this.bBackupManagerAborted = false;
            this.nLastCheckTime = System.DateTime.Now;
            // Both cache counters go to zero, then the folder is recounted. The recount adds only
            // to the file count, so the size stays 0 until other code updates it.
            this.lBackupCacheSize = 0;
            this.nBackupCacheFilesCount = 0;
            this.vGetChachCountAndSize();

            try
            {
                // A failure to subscribe to network address changes is logged, and the backup
                // still runs.
                NetworkChange.NetworkAddressChanged += NetworkAvailabilityChanged;
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogException("Failed registering for network change events");
                CoreStaticMembers.ologger.LogException("Exception message: ", Ex);
            }
        }

        /// <summary>
        /// Forwards a Windows device-change message to the watcher. Before the first Start creates
        /// a watcher, this does nothing.
        /// </summary>
        public void vHandleDeviceChange(ref Message m)
        {
            if (this.oWatcher != null)
            {
                this.oWatcher.vHandleDriveChange(ref m);
            }
        }

        /// <summary>
        /// Points the compressor plugin at the local backup cache directory, reapplies its settings
        /// and reloads the global settings. Any exception is swallowed, including the
        /// NullReferenceException raised when the XML node is missing.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            try
            {
                xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = oSettings._DalvoniaPaths.BackupCacheDirectory;
                _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch (Exception)
            {
            }
        }

        public void vResetCompressorBackupDestination(bool bIsCESDestination)
        {
            // For a CES destination the path is CESDrive\ProductName\HDGUID, for example
            // E:\Dalvonia\<guid>. When the build is not branded, the product name falls back to
            // "Dalvonia". A failure to create the directory is ignored.
            string CESBackupPath = string.Empty;
            if (bIsCESDestination)
            {
				Settings oGlobalSettings = Settings.GetInstance();
                string sProductName = oGlobalSettings._brandingVars.IsBranded ? oGlobalSettings._brandingVars.ProductName : "Dalvonia";
                CESBackupPath = Path.Combine(Path.Combine(this.oSettings._DalvoniaCESConfig.CESDrive, sProductName), CoreStaticMembers.oCSHandler.HDGUID);
                CoreStaticMembers.ologger.LogToFile("BackupManager... vResetCompressorBackupDestination ... CESDrive : " + this.oSettings._DalvoniaCESConfig.CESDrive, LogActionStatus.Successful, LogActionType.Debug);
                try
                {
                    Directory.CreateDirectory(CESBackupPath);
                }
                catch (Exception)
                {
                }

            }
            string CESPass = this.oSettings._DalvoniaCESConfig.CESPass;
            string pass = string.Empty; ;
            // The destination switches between the CES folder and the local backup cache
            // directory.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = bIsCESDestination? CESBackupPath : oSettings._DalvoniaPaths.BackupCacheDirectory;
            // IsEncrypted depends only on whether the online encryption password is null, for both
            // CES and local destinations.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText = this.oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
            // The password is the CES password for a CES destination. Otherwise it is the online
            // encryption password, or empty when that is null.
            if (bIsCESDestination)
            {
                pass = CESPass;
            }
            else
            {
                if (oSettings._OnlineSettings.EncryptionPassword == null)
                {
                    pass= string.Empty;
                }
                else
                {
                    pass= oSettings._OnlineSettings.EncryptionPassword;
                }
            }
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText = pass;
            this._ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            // The chosen password is also stored on the CS handler, so the plugin and the handler
            // hold the same value.
            CoreStaticMembers.oCSHandler.FilesEncryptionPWD = pass;

        }
        
        /// <summary>
        /// Reports only the hard-abort flag. The soft-abort flag is not checked here.
        /// </summary>
        private bool bCheckForAbortStatus()
        {
            if (this.bBackupManagerAborted == true)
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", LogActionStatus.Successful, LogActionType.Debug);
                return true;
            }

            return false;
        }
        #region Backup Cache limit Check
        /// <summary>
        /// Reports whether the local cache is full. With CES enabled it is never full. When
        /// bWaitforMinute is true, checks less than 30 seconds apart return false without looking
        /// at the disk. Any exception also counts as not full.
        /// </summary>
        private bool bBackupCachelimitReached(bool bWaitforMinute)
        {
            // CES has no Limits
            try
            {
                if (this.oSettings._DalvoniaCESConfig.CESEnabled) { return false; }
                else
                {
                    if (bWaitforMinute == true && System.DateTime.Now - nLastCheckTime <= new TimeSpan(0, 0, 30))
                    {
                        return false;
                    }
                    nLastCheckTime = System.DateTime.Now;
                    // The size cap is 43 GB when more than that is free, and half the free space
                    // otherwise. For example, 100 GB free gives a 43 GB cap, and 20 GB free gives
                    // a 10 GB cap.
                    long lMaxCachePossibleSize = 0;
                    DriveInfo oDriveInfo = new DriveInfo(Path.GetPathRoot(CoreStaticMembers.oSettings.BackupCacheFolderPath));
                    long lFreeSpace = oDriveInfo.AvailableFreeSpace;
                    if (lFreeSpace > (long)43 * 1024 * 1024 * 1024) // if more than 43 GB is available on drive , allow cache upto 43 GB
                        lMaxCachePossibleSize = (long)43 * 1024 * 1024 * 1024;
                    else
                        lMaxCachePossibleSize = lFreeSpace / 2;

                    // Either limit trips the check: the tracked cache size or the file count
                    // against MaximumAllowedCacheCount. The limit event is reset so that waiters
                    // on it block until other code sets it.
                    if (lBackupCacheSize >= lMaxCachePossibleSize || nBackupCacheFilesCount >= this.MaximumAllowedCacheCount)
                    {
                        CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... FilesCount " + nBackupCacheFilesCount, LogActionStatus.Failed);
                        CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... lBackupCacheSize " + lBackupCacheSize, LogActionStatus.Failed);
                        this.eventCahcelimitReached.Reset();
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Counts the top-level files in the backup cache folder, leaving out those with the exact
        /// extension ".GSxml". The comparison is case-sensitive, so ".gsxml" files are counted. It
        /// increments with Interlocked and adds to the current count. Errors, such as a missing
        /// folder, are ignored.
        /// </summary>
        private void vGetChachCountAndSize()
        {
            try
            {
                DirectoryInfo M_Dir = new DirectoryInfo(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath);
                foreach (FileInfo file in M_Dir.GetFiles())
                {
                    if (file.Extension != ".GSxml")
                    {
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                    }
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Watcher Events
        /// </summary>
        /// <param name="oFileDeleteEventParam"></param>
        private void oWatcher_eventFileDeleted(DeleteChangeEvent oFileDeleteEventParam)
        {
            // Handles a delete reported by the watcher. The path may be a file or a folder.
            CoreStaticMembers.ologger.LogToFile("Deleted File Event From Watcher : " + oFileDeleteEventParam.Path, LogActionStatus.Failed);

            // A DirectoryInfo with no parent is a drive root such as C:\. Deletes of roots are
            // logged and ignored.
            bool bFolderIsRoot = false;
            try
            {
                DirectoryInfo oDir = new DirectoryInfo(oFileDeleteEventParam.Path.FullName);
                if (oDir.Parent == null) // if it is the drive
                {
                    bFolderIsRoot = true;
                }
            }
            catch (Exception)
            {
            }

            if (bFolderIsRoot)
            {
                CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileDeleted ..... skipping  Deleted event  ....  file Path  ::: " + oFileDeleteEventParam.Path.FullName, LogActionStatus.Failed);
                return;
            }

            try
            {
                // Blocks until the backup list finishes any bulk processing before removing the
                // entry.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(oFileDeleteEventParam.Path);
                // A non-null result means the versioning manager knew the path as a file. Null is
                // treated as a possible folder, and its cached children are searched instead.
                DeletedFile oDeletedFile = CoreStaticMembers.oVersioningManager.HandleDeletedItems(oFileDeleteEventParam.Path.FullName);
                if (oDeletedFile != null)
                {
                    this.lstWatcherDeletedFiles.Add(oDeletedFile);
                }
                else
                {
                    List<string> lstDeletedFilesFolderEvent = new List<string>();
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        string sFolderPath = PathHelper.AddBS(oFileDeleteEventParam.Path.FullName);
                        // The cached-record dictionary is locked while it is enumerated, so it
                        // can't change during the loop.
                        lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                        {
                        foreach (KeyValuePair<ulong, VersioningInfo> entry in CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                        {
                            // This is a case-insensitive prefix test over the folder path's
                            // length. Because the folder path ends with a backslash, "C:\Docs\"
                            // matches "C:\Docs\a.txt" but not "C:\Docs2\a.txt".
                            if (String.Compare(sFolderPath.ToLower(), 0, entry.Value.m_sItemFullPath.ToLower(), 0, sFolderPath.Length, true) == 0)
                            {
                                lstDeletedFilesFolderEvent.Add(entry.Value.m_sItemFullPath);
                                CoreStaticMembers.ologger.LogToFile("Add file to Deleted items  : " + entry.Value.m_sItemFullPath + "  because it child of the watcher folder Path :::  " + oFileDeleteEventParam.Path.FullName, LogActionStatus.Failed);
                            }
                        }
                        }
                    }

                    // A folder marker is added only when cached children were found. If nothing
                    // matched, the delete leaves no record.
                    if (lstDeletedFilesFolderEvent.Count > 0)
                    {
                        CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstDeletedFilesFolderEvent); // from item temp DB
                        // The key is the hash of the path in slash form; for example, C:\Docs
                        // becomes C/Docs. The same value is used for both hash arguments, and the
                        // zero fields mark the entry as a folder.
                        string sDelfileHashKey = HashGenerator.sComputeHashForString(FixNetworkPathPath(oFileDeleteEventParam.Path.FullName)).ToString();
                        DeletedFile _DeletedFile = new DeletedFile(sDelfileHashKey, sDelfileHashKey, 0, 0, "", 0, 0, 0); // folder that is deleted... unlike a file , filename and newhashkey and size and lpc  should be ZERO in order to mark that it is folder
                        this.lstWatcherDeletedFiles.Add(_DeletedFile);
                    
                    }
                }

            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventFileDeleted ..... Exception  " + Ex.Message, LogActionStatus.Failed, LogActionType.Error);
            }
        }
        /// <summary>
        /// Rescans every search directory whose drive root equals the connected drive, compared
        /// case-insensitively. For example, "D:\" matches "D:\Photos".
        /// </summary>
        private void oWatcher_eventDriveConected(FolderChangeEvent oChangeEventParam)
        {
            try
            {
                List<string> listDirKeys = new List<string>();
                foreach (string sDir in this.m_searchDirectories.Keys)
                {
                    if (Directory.GetDirectoryRoot(sDir).ToLower() == oChangeEventParam.OldPath.ToString().ToLower())
                    {
                        listDirKeys.Add(sDir);
                    }
                }

                // Builds the same scan options as for a newly created folder: the excluded-path
                // list, the global auto-exclude rules and the non-local-drive setting.
                ScanOptions oOptions = new ScanOptions();
                oOptions.CreateExcludedPathsList();
                oOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                foreach (string sDir in listDirKeys)
                {

                    SearchDir searchDir = new SearchDir(sDir, this.m_backupList);
                    searchDir.oScanOption = oOptions;
                    searchDir.StartSearching(false);
                }
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventDriveConected ..... Exception  " + Ex.Message, LogActionStatus.Failed, LogActionType.Error);
            }
        }
        /// <summary>
        /// Merges rename events into a dictionary keyed by the hash of each item's current path.
        /// For a chain A→B then B→C, the second call finds B's key, sets the new path to C, rekeys
        /// the entry under C's hash, keeps A as the old path and raises the hit count to 2. Folder
        /// paths get a trailing backslash, so the prefix tests below don't match sibling names.
        /// </summary>
        private void AddRenamedObjectToList(string newPath, string oldPath, bool isFolder = false)
        {
            lock (this._lstWatcherRenamedFiles)
            {
                if (isFolder)
                {
                    newPath = PathHelper.AddBS(newPath);
                    oldPath = PathHelper.AddBS(oldPath);
                }
                CoreStaticMembers.ologger.LogToFile("Adding renamed path to list: " + oldPath + " new path: " + newPath);
                ulong oldPathHash = HashGenerator.sComputeHashForString(oldPath);
                ulong newPathHash = HashGenerator.sComputeHashForString(newPath);
                RenameObject renameItem = null;
                if (this._lstWatcherRenamedFiles.TryGetValue(oldPathHash, out renameItem))
                {
                    CoreStaticMembers.ologger.LogToFile("Old path found, updating entry");
                    // an object with old path is already existing in the list, update new path and timer
                    renameItem.lastRenameTime = DateTime.Now;
                    renameItem.renamedPath.sNewFilePath = newPath;
                    renameItem.HitsDetected++;
                    CoreStaticMembers.ologger.LogToFile("Rename object updated#### Old path: " + renameItem.renamedPath.sOldFilePath + " new path: " + renameItem.renamedPath.sNewFilePath);
                    // change the key of dictionary to new path
                    this._lstWatcherRenamedFiles.Remove(oldPathHash);
                    this._lstWatcherRenamedFiles[newPathHash] = renameItem;

                }
                else //this is new path do not update anything
                {
                    renameItem = new RenameObject();
                    renameItem.renamedPath = new RenamedPath();
                    renameItem.renamedPath.sNewFilePath = newPath;
                    renameItem.renamedPath.sOldFilePath = oldPath;
                    renameItem.firstRenameTime = renameItem.lastRenameTime = DateTime.Now;
                    renameItem.HitsDetected = 1;
                    this._lstWatcherRenamedFiles[newPathHash] = renameItem;
                    CoreStaticMembers.ologger.LogToFile("Rename object added#### Old path: " + renameItem.renamedPath.sOldFilePath + " new path: " + renameItem.renamedPath.sNewFilePath);
                }
                //if it is folder, we need to update its child path too
                if (isFolder)
                {
                    // Updates pending entries that lie under the renamed folder. Only entries
                    // whose current path is strictly longer than the old folder path match, so the
                    // folder's own entry is left out. For example, an entry from C:\A\e.txt to
                    // C:\A\f.txt becomes C:\B\e.txt to C:\B\f.txt after C:\A\ is renamed to C:\B\.
                    // Replace is case-sensitive and changes every occurrence in the string.
                    Dictionary<ulong, RenameObject> childItems = new Dictionary<ulong, RenameObject>();
                    foreach (KeyValuePair<ulong, RenameObject> oItem in this._lstWatcherRenamedFiles)
                    {
                        string oldFolder = oItem.Value.renamedPath.sNewFilePath;//since we are in same session, new path will be previous path
                        if ((string.Compare(oldFolder, 0, oldPath, 0, oldPath.Length, true) == 0) && (oldFolder.Length != oldPath.Length))
                        {
                            RenameObject renObject = oItem.Value;
                            renObject.renamedPath.sNewFilePath = renObject.renamedPath.sNewFilePath.Replace(oldPath, newPath);
                            renObject.renamedPath.sOldFilePath = renObject.renamedPath.sOldFilePath.Replace(oldPath, newPath);
                            renObject.lastRenameTime = DateTime.Now;
                            // Setting the first rename time 10 seconds ahead keeps child entries
                            // from being read as duplicates.
                            renObject.firstRenameTime = DateTime.Now.AddSeconds(10); // child items will be interpreted as duplicates to prevent this , we are setting the first rename time to be little afterwards
                            childItems[oItem.Key] = renObject;
                        }
                    }
                    //ok now change dictionary
                    foreach (KeyValuePair<ulong, RenameObject> oItem in childItems)
                    {
                        // Rekeying happens in a second loop because a dictionary can't be changed
                        // while it is being enumerated.
                        RenameObject renObject = oItem.Value;
                        var keyValue = HashGenerator.sComputeHashForString(renObject.renamedPath.sNewFilePath);
                        this._lstWatcherRenamedFiles.Remove(oItem.Key);
                        this._lstWatcherRenamedFiles[keyValue] = renObject;
                        CoreStaticMembers.ologger.LogToFile("child object updated#### Old path: " + renObject.renamedPath.sOldFilePath + " new path: " + renObject.renamedPath.sNewFilePath);
                    }
                    childItems.Clear();
                }
            }
        }
        /// <summary>
        /// For folder renames, this queues the rename, updates versioning, marks the overlay and
        /// moves the affected files' backup-list entries and icon states. For new folders, it scans
        /// the new folder.
        /// </summary>
        private void oWatcher_eventFolderChanged(FolderChangeEvent oChangeEventParam)
        {
            if (oChangeEventParam.Event == EventChangeType.Renamed)
            {
                CoreStaticMembers.ologger.LogToFile("Folder rename event received by backup manager");
                RenamedPath rp = new RenamedPath();
                rp.sNewFilePath = oChangeEventParam.NewPath.FullName;
                rp.sOldFilePath = oChangeEventParam.OldPath.FullName;
                // add the renamed object to the queue
                AddRenamedObjectToList(rp.sNewFilePath, rp.sOldFilePath, true); // true indicates that a folder has been renamed
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName, true);
                try
                {
                    List<string> listOfAffectedFiles = new List<string>();
					if (Settings.GetInstance().EnableOverlay())
					{
						if (CoreStaticMembers.oIconOverlayhandler != null)
						{
							CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
							CoreStaticMembers.oIconOverlayhandler.UpdateRemovedDirectoriesOverlay(oChangeEventParam.NewPath.FullName, ref listOfAffectedFiles);
						}
					}
					else
					{
                        // When overlays are disabled, the shared overlay handler is cleared, so
                        // later null checks skip all overlay work.
                        CoreStaticMembers.oIconOverlayhandler = null;
					}

                    foreach (String path in listOfAffectedFiles)
                    {
                        // Rebuilds each child's old path by removing the new folder path and its
                        // separator, then joining the rest onto the old folder. For example,
                        // C:\B\x\f.txt with the folder renamed from C:\A to C:\B gives
                        // C:\A\x\f.txt.
                        string oldPath = Path.Combine(oChangeEventParam.OldPath.FullName, path.Remove(path.IndexOf(oChangeEventParam.NewPath.FullName), oChangeEventParam.NewPath.FullName.Length + 1));
                        this.m_backupList.UpateEntryPath(path, oldPath, PendingReason.NotBackedUp);
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            IconOverLyStatus currentStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oldPath);
                            CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + currentStatus.ToString(),LogActionStatus.Failed);
                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(path, currentStatus);
                        }
                    }
                }
                catch (Exception Ex)
                {
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventDriveConected .....  Exception ::: " + Ex.Message, LogActionStatus.Failed);
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.NewItemCreated)
            {
                ScanOptions oOptions = new ScanOptions();
                oOptions.CreateExcludedPathsList();
                oOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                SearchDir searchDir = new SearchDir(oChangeEventParam.OldPath.ToString(), m_backupList);
                searchDir.oScanOption = oOptions;
                searchDir.StartSearching(false);
            }
        }
        /// <summary>
        /// Created files and files with changed attributes are added only when the versioning
        /// manager says a backup is needed. The first such file sets the populator start event
        /// once, tracked by bPopulatorEventSet.
        /// </summary>
        private void oWatcher_eventFileChanged(FileChangeEvent oChangeEventParam)
        {
            if (oChangeEventParam.Event == EventChangeType.NewItemCreated || oChangeEventParam.Event == EventChangeType.ItemAttribChanged)
            {
                if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(oChangeEventParam.OldPath.FullName))
                {
                    bool bAdded = m_backupList.AddEntry(oChangeEventParam.OldPath, false);
                    if (bAdded)
                    {
                        // The populated count rises only when AddEntry reports that the entry was
                        // actually added.
                        this.oFilesPopulator.nPopulatedCount++;
                    }
                    if (bPopulatorEventSet == false)
                    {
                        if (oFilesPopulator != null)
                        {
                            this.oFilesPopulator.MrePopulaterStart.Set();
                        }
                        bPopulatorEventSet = true;
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.Renamed)
            {
                // Renames where either path is a drive root are logged and ignored, the same way
                // the delete handler treats roots.
                bool bOldFolderIsRoot = false;
                bool bNewFolderIsRoot = false;
                try
                {
                    DirectoryInfo oOldDir = new DirectoryInfo(oChangeEventParam.OldPath.FullName);
                    DirectoryInfo oNewDir = new DirectoryInfo(oChangeEventParam.NewPath.FullName);
                    if (oOldDir.Parent == null) // if it is the drive
                    {
                        bOldFolderIsRoot = true;
                    }
                    if (oNewDir.Parent == null) // if it is the drive
                    {
                        bNewFolderIsRoot = true;
                    }
                }
                catch (Exception)
                {
                }

                if (bOldFolderIsRoot || bNewFolderIsRoot)
                {
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... skipping  Renamed event  .... Old file Path  ::: " + oChangeEventParam.OldPath.FullName + " New File Path : " + oChangeEventParam.NewPath.FullName, LogActionStatus.Failed);
                    return;
                }
                // Order here: the backup-list entry moves to the new path, the rename is queued,
                // versioning is updated, and the overlay state is copied from the old path to the
                // new one.
                this.m_backupList.UpateEntryPath(oChangeEventParam.NewPath.FullName, oChangeEventParam.OldPath.FullName, PendingReason.NotBackedUp);
                RenamedPath rp = new RenamedPath();
                rp.sNewFilePath = oChangeEventParam.NewPath.FullName;
                rp.sOldFilePath = oChangeEventParam.OldPath.FullName;
                // add the renamed object to the queue
                AddRenamedObjectToList(rp.sNewFilePath, rp.sOldFilePath);
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName);
                if (CoreStaticMembers.oIconOverlayhandler != null)
                {
                    IconOverLyStatus currentStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oChangeEventParam.OldPath.FullName);
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + currentStatus.ToString(), LogActionStatus.Failed);
                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, currentStatus);
                }

                //if exisitng base file is available for renamed file move it to updated name
                string ext = System.IO.Path.GetExtension(rp.sOldFilePath); // sOldFilePath is the initial path i.e before being renamed
                // Only files with an extension on the forced block-level list keep a base file.
                // List.Contains compares case-sensitively. The base file is moved to the new name,
                // and a failed move, such as when the destination already exists, is only logged.
                if (!string.IsNullOrEmpty(ext))
                {
                    List<string> sForcedBlockLevelExts = oSettings.GetForcedBlockLevelExts(); // a list of extensions forcefully defined to include in block level seting
                    if (sForcedBlockLevelExts.Contains(ext))
                    {
                        string existingBaseFilePath = xdeltaManager.GetBaseFilePath(rp.sOldFilePath);
                        if (System.IO.File.Exists(existingBaseFilePath))
                        {
                            // need to rename the file if any didn;t die Failar
                            string newbaseFilePath = xdeltaManager.GetBaseFilePath(rp.sNewFilePath);
                            try
                            {
                                System.IO.File.Move(existingBaseFilePath, newbaseFilePath);
                            }
                            catch (Exception Ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to rename base file in temp", LogActionStatus.Failed, LogActionType.Error);
                                CoreStaticMembers.ologger.LogToFile(string.Format("Failed to rename file from {0} to {1}", existingBaseFilePath, newbaseFilePath), LogActionStatus.Failed, LogActionType.Error);
                                CoreStaticMembers.ologger.LogToFile("Rename Exception: " + Ex.Message, LogActionStatus.Failed, LogActionType.Error);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Converts a path to slash form for hashing. For example, \\server\share\a.txt becomes
        /// NETWORK/server/share/a.txt, and C:\Docs becomes C/Docs.
        /// </summary>
        private string FixNetworkPathPath(string path)
        {
            return path.Replace(@"\\", @"NETWORK/").Replace(@"//", @"NETWORK/").Replace(@"\", @"/").Replace(":", @"");
        }


        /// <summary>
        /// Must be called for the hybrid filters manager's callback to be registered.
        /// </summary>
        public void InitializeHybridFiltersManager()
        {
            // we need to initialize the HybridFiltersManager so that the callback gets registered
            this._hybridFiltersManager.Init();
        }
    }
}
