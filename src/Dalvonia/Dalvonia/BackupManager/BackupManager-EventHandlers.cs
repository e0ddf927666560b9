/*
 * Handles the callbacks that drive a backup run: file completion, progress and error events from
 * the compressor and hash-generator plugins, timer ticks, and the online handler's dedup-failure
 * report. When a per-file result equals InvalidResult, the handler treats the file as done: it
 * clears the file from DicSkippedFiles and then either records a version (CES path) or writes
 * metadata into the dedup temp folder and sometimes starts the dedup check thread. Any other
 * result adds a still-existing file to DicSkippedFiles and re-adds it to m_backupList with
 * FailedCopy. Timers flush leftover dedup metadata, purge deleted files, send batched renames and
 * start the settings archive upload. The dedup-failure handler compresses or copies each file the
 * server lacked, settles its ._GSxml marker and blocks while the backup cache is full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Security;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;

using LanreNor;

using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using VSSManager;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region Event Handlers

        /// <summary>
        /// Compressor completion callback. For InvalidResult it finishes the file: under CES it
        /// waits for bulk processing, removes the list entry, records a version and advances
        /// progress. It then may start the upload thread and clears any skipped entry. Every other
        /// code records the file as a failed copy.
        /// </summary>
        private void _ICompressorBackupPlugin_FileProcessingCompletedEvent(string sFileName, LanreNor.DalvoniaErrorCodes enumResultErrorCode, bool bIsBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.InvalidResult)
            {
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                {
                    // An aborted run returns before the list, versioning and progress are touched;
                    // the skipped-dictionary cleanup further down is also bypassed for this file.
                    if (bBackupManagerAborted)
                    {
                        return;
                    }
                    // Block-level completions start a dedup check thread before the entry is
                    // removed from the list.
                    if (bIsBlocklevel)
                        vStartOnlineManagerCheckDeDupThread();

                    // WaitOne has no timeout, so this callback thread blocks until
                    // eventWaitForBulkProcessing is signaled.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new FileInfo(sFileName));

                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // The version is stored under the CES record's sOriginalFilePath, not
                        // under sFileName; the modification time is read as a UTC FILETIME value.
                        CSEFile oCSEFile = CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sFileName);
                        if (oCSEFile != null)   // Should Never be null
                        {
                            CoreStaticMembers.oVersioningManager.AddItem(oCSEFile.sOriginalFilePath, DateTime.FromFileTimeUtc(oCSEFile.OnlineFile.FileModifcationDate), oCSEFile.OnlineFile.FileSize, oCSEFile.OnlineFile.FileFlags);
                            CoreStaticMembers.ologger.LogToFile(" CES Succeded :" + oCSEFile.sOriginalFilePath + "   ErrorCode : " + enumResultErrorCode.ToString(), JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                        }
                    }
                    else
                    {
                        // With no versioning manager the error is only logged, and the upload
                        // counter below still advances.
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }                    
                    // Counts files finished in this run; the counter feeds the percentage below.
                    ++nUploadedCountPerBackupRun;
                        
                    // Update Global Progress

                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        // Share of populated files uploaded so far; for example, 150 uploaded of
                        // 600 populated gives 25.0.
                        dTotalProgress = (double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount * 100.0;
                        // The comparison is exact, so both counters are reset for the next run
                        // only when uploaded equals populated, e.g. 600 of 600.
                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }
                }

                // This upload start does not depend on CES; it runs for every completion whenever
                // bShouldStartOMForUpload is set.
                if (bShouldStartOMForUpload)
                {
                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ... _ICompressorBackupPlugin_FileProcessingCompletedEvent", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.CheckDedupe);
                    vStartOnlineManagerUploadThread();
                }

                CoreStaticMembers.ologger.LogToFile("Copy Succeded : " + sFileName, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                // Keys are lower-cased full paths. A success removes any earlier failure record so
                // IsAnyItemFailed stops counting it. Other handlers in this class also add and
                // remove entries, which is why the dictionary is locked.
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                // Failure path: only the first failure for a path is recorded, and repeats are
                // ignored while the entry exists.
                lock (DicSkippedFiles)
                {
                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        // A file that still exists is remembered as skipped and re-queued in
                        // m_backupList with FailedCopy; a vanished file is just removed from the
                        // list and gets no skipped entry.
                        if (File.Exists(sFileName))
                        {
                            BackupItem oItem = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(oItem, PendingReason.FailedCopy));
                            m_backupList.AddEntry(oItem.fsiFile, false, PendingReason.FailedCopy);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards plugin errors unchanged to the manager's own error event.
        /// </summary>
        private void _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent(LanreNor.DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        /// <summary>
        /// Speed reports are received but not used.
        /// </summary>
        private void _IHashGeneratorPlugin_ReportedSpeedEvent(double dSpeed)
        {

        }

        /// <summary>
        /// Turns a hash-plugin progress report into a single-file BackupProgressInfo in the Backup
        /// state and raises BackupManagerProgressEvent. dWholePercentage is not passed on.
        /// </summary>
        private void _IHashGeneratorPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oInfo = new BackupProgressInfo();
            oInfo.sFullFileName = sFileName;
            // The display name is the last path segment; for example, "C:\a\b.docx" gives
            // "b.docx".
            oInfo.sFileName = Path.GetFileName(oInfo.sFullFileName);
            oInfo.enumProgressState = BackupProgressState.Backup;
            oInfo.dFileProgressPercentage = dPercentage;
            oInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oInfo);
        }

        /// <summary>
        /// This method is called when Hash File Generation Completed and ready to transfer these files to Backup Cache
        /// Just files will be transfered to cache, where the DeDuplicator will eventualy take care of the other stuff
        /// </summary>
        /// <param name="sFileName">File Name for which Hash Files Are Generated</param>
        /// <param name="enumResultErrorCode">Result Code against above call, Success if it returns to this point</param>
        private void _IHashGeneratorPlugin_FileProcessingCompletedEvent(string sFileName, LanreNor.DalvoniaErrorCodes enumResultErrorCode, bool bisBlocklevel = false)
        {
            // Only InvalidResult takes the metadata path; any other code releases one dedup-temp
            // slot and records the file as skipped.
            if (enumResultErrorCode == DalvoniaErrorCodes.InvalidResult)
            {
                // All three names share one key: the string hash of the full path plus the file's
                // own extension. For "C:\a\b.docx" they are hash+".docx.GSxml" in DeDupTemp,
                // hash+".docx.GSxml" in BackupCache and hash+".docx._GSxml" in BackupCache.
                string sHashFile = Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".GSxml");
                string sExists = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".GSxml");
                string _HashFile = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + "._GSxml");

                // Set when metadata must be written. The checks run in order: no trace anywhere,
                // then the temp metadata, then a queued cache .GSxml, then a cache ._GSxml. Only
                // the first match applies.
                bool bPathIsGenerated = false;

                // No metadata exists in either folder, so it is generated fresh.
                if (!File.Exists(sHashFile) && !File.Exists(sExists) && !File.Exists(_HashFile))
                {
                    bPathIsGenerated = true;
                }
                else if (File.Exists(sHashFile))
                {
                    // Temp metadata already exists; it is regenerated only when its stored hashes
                    // differ from the plugin's current Hash.
                    if (!bCompareFilesHashes(sHashFile, _IHashGeneratorPlugin.Hash))
                    {
                        bPathIsGenerated = true;
                    }
                }
                else if (File.Exists(sExists))   // Option 2 - If same named file Exists in Queue then delete
                {
                    // A queued .GSxml and its data file (same name without ".GSxml") are deleted
                    // so the new content replaces them. A failed delete is only logged, and
                    // regeneration still proceeds.
                    try
                    {
                        File.Delete(sExists);
                        File.Delete(sExists.Replace(".GSxml", ""));
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its gsxml", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                    }
                    bPathIsGenerated = true;
                }
                else if (File.Exists(_HashFile))
                {
                    // A cache ._GSxml whose hashes differ is deleted together with its data file
                    // and then regenerated.
                    if (!bCompareFilesHashes(_HashFile, _IHashGeneratorPlugin.Hash))
                    {
                        try
                        {
                            File.Delete(_HashFile);
                            File.Delete(_HashFile.Replace("._GSxml", ""));                            
                        }
                        catch (Exception)
                        {
                            CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its _gsxml", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                        }
                        bPathIsGenerated = true;
                    }
                    else
                    {
                        // With matching hashes the marker is promoted in place, e.g.
                        // hash+".docx._GSxml" becomes hash+".docx.GSxml", and no new metadata is
                        // written.
                        File.Move(_HashFile, _HashFile.Replace("._GSxml", "") + ".GSxml");
                    }
                }
                if (bPathIsGenerated)
                {
                    // Cold Storage File Generate Metadata file accordingly in Temp for Backup
                    bool bIsColdStoragefile = false;

                    // _ColdStorageVal is read under _coldStorageLock. The raw IsColdStorageFile
                    // answer is passed through Settings.ValidateColdStorageitem, which gives the
                    // final flag; with no validator the flag stays false.
                    lock (_coldStorageLock)
                    {
                        if (_ColdStorageVal != null)
                        {
                            bIsColdStoragefile = _ColdStorageVal.IsColdStorageFile(sFileName);
                            bIsColdStoragefile = Settings.ValidateColdStorageitem(bIsColdStoragefile);
                        }
                    }
                    // Metadata is always written to the DeDupTemp path sHashFile, including when
                    // the stale copy was found in the cache.
                    _IHashGeneratorPlugin.bGenerateMetaDataFile(sHashFile, false, "", bIsColdStoragefile, null);
                }
                else
                {
                    // File WIll be rejected by the MetaDataGenerator Alias Hash Generator becaue fster than DeDup or because VSS file moved to Cache & GSXml
                    CoreStaticMembers.ologger.LogToFile("Skipping Gnenerate Hash for the file: " + sFileName + "since its gsxml exists in DeDupTemp", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                    // A progress event with dPercentage 1 is still raised for the skipped file.
                    _IHashGeneratorPlugin_ReportedProgressEvent(sFileName, 1, 100);
                }

                // nFirstTime counts completions; Interlocked keeps concurrent callbacks from
                // losing increments.
                Interlocked.Increment(ref nFirstTime);
                // && binds before ||. The dedup check starts when nConsumedFilesCount is a
                // positive multiple of 2000 (e.g. 4000, but not 0), on the very first completion,
                // or when bRunCheckDeDupNow is set.
                if ((nConsumedFilesCount % 2000) == 0 && nConsumedFilesCount > 0 || nFirstTime == 1 || bRunCheckDeDupNow)
                {
                    vStartOnlineManagerCheckDeDupThread();
                    // The on-demand request is consumed once the thread has been started.
                    bRunCheckDeDupNow = false;
                }

                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                // The semaphore release and the skip recording happen under the same lock, and the
                // recording follows the compressor failure path above.
                lock (DicSkippedFiles)
                {
                    try
                    {
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    { } // Do Nothing because already released by MetadataPlug in

                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {      
                        // This log line is written before the existence check, so it appears even
                        // when the file is then only removed from the list.
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                        if (File.Exists(sFileName))
                        {
                            BackupItem oItem = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(oItem, PendingReason.FailedCopy));
                            m_backupList.AddEntry(oItem.fsiFile, false, PendingReason.FailedCopy);
                            CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + sFileName, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True while any file has an outstanding failure, because a later success removes that
        /// file's entry.
        /// </summary>
        public bool IsAnyItemFailed()
        {
            return DicSkippedFiles.Count > 0;
        }

        /// <summary>
        /// This event is basically to catch the leftout files for the case like QueueCompleteRecieved not raised when there 
        /// is NO BULK and ZCL online plug in faster than DeDup so it poluates just 1 file and return and the Queue Complete 
        /// flag remains false and u can see the file still in SQL DB, whereas ZCL processes the file and THUMB file left out 
        /// GSXML in the Dedup temp which does no longer have the file in the SQLDB and hence does not gets Flushed Back into 
        /// Backupcahe thus never gets uplouded on to the server.
        /// </summary>
        private void oGlobalDeDupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer handlers set the thread culture to the invariant culture (empty name).
            // System.Timers callbacks run on pool threads, so parsing and formatting would
            // otherwise use whatever culture that thread has.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            // An aborted run leaves the timer running and does nothing on this tick.
            if (bBackupManagerAborted)
            {
                return;
            }

            // The timer is turned off while the folder is inspected and turned back on at the end,
            // so a slow tick does not overlap the next one.
            oGlobalDeDupTimer.Enabled = false;

            DirectoryInfo DeDubDir = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath);
            // Counts only *.GSxml metadata files in DeDupTemp; ._GSxml markers are not included.
            int n_temp_discount_filecount = DeDubDir.GetFiles("*.GSxml").Length;

            // When backup complete and for 15 miutes atleast no live event was raised then start this event
            if (bDedupQueCompleteRecieved || bBackupManagerCompleted)        // Only first time after BM Complte this will be true, oor after that when IDedup starts processing
            {
                #region Only one time after BM complete we will start this event
                // The flags are cleared only when metadata is waiting. With an empty temp folder
                // they stay set and the check repeats on later ticks.
                if (n_temp_discount_filecount > 0)  // only if some files present
                {
                    bDedupQueCompleteRecieved = false;
                    bBackupManagerCompleted = false;    // flip this back for the next backup run
                    vStartOnlineManagerCheckDeDupThread();
                }
                #endregion
            }

            oGlobalDeDupTimer.Enabled = true;   // It will be restarted for subsequent backup iterations
        }

        void oDeleteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            // The shared deleted-files list is copied and cleared under its lock, so watchers can
            // keep appending while the purge runs on the copy.
            List<DeletedFile> lstCopy;
            lock (lstWatcherDeletedFiles)
            {
                lstCopy = new List<DeletedFile>(lstWatcherDeletedFiles);
                lstWatcherDeletedFiles.Clear();  /// clear the deleted list as this list is cloned to lstCopy 
            }
            
            // If bShouldStartOMForPurge is false, the copied deletions are dropped, because the
            // shared list has already been cleared.
            if (lstCopy.Count > 0 && bShouldStartOMForPurge)
            {
                #region Send List for lstCopy To Online Manager

                vStartOnlineManagerPurgeThread(lstCopy);

                #endregion
            }
        }        
        
        /// <summary>
        /// This method returns list of items, if path is more than 600 seconds since first rename or exclude path does not match
        /// otherwise just returns an empty list
        /// </summary>
        /// <returns></returns>
        List<RenamedPath> GetRenamedPaths()
        {
            // Returns the renames ready to send and removes them from the shared dictionary.
            // retVal collects the renames; hashes collects the keys to remove after the loop,
            // since removing while enumerating Values would throw.
            List<RenamedPath> retVal = new List<RenamedPath>();
            List<ulong> hashes = new List<ulong>();
            lock (_lstWatcherRenamedFiles)
            {
                foreach (RenameObject obj in _lstWatcherRenamedFiles.Values)
                {
                    bool excluderst = false;
                    foreach (string p in _renameAutoExclude)
                    {
                        // Case-insensitive prefix match of each auto-exclude path against the new
                        // path; for example, "C:\Temp" matches "c:\temp\x.txt".
                        if (String.Compare(p,0,obj.renamedPath.sNewFilePath,0,p.Length,true)==0)
                        {
                            excluderst = true;
                            break;
                        }
                    }
                    // A rename is released when no exclude prefix matches, or when it matches but
                    // has waited at least 600 seconds. Matching renames younger than that stay for
                    // a later tick.
                    if (!excluderst || obj.SecondsSinceFirstRename >= 600)
                    {
                        retVal.Add(obj.renamedPath);
                        // The key is recomputed from sNewFilePath, so removal succeeds only for
                        // entries keyed by that same hash.
                        hashes.Add((ulong)HashGenerator.sComputeHashForString(obj.renamedPath.sNewFilePath));
                    }
                }
                foreach (ulong hash in hashes)
                {
                    _lstWatcherRenamedFiles.Remove(hash);
                }
            }

            return retVal;
        }

        void oRenameTimer_Elapsed(object sender, ElapsedEventArgs e)        
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            // Disabled during processing and re-enabled afterwards, like the dedup timer.
            oOnlineRenameTimer.Enabled = false;

            List<RenamedPath> p;
            // Taking this lock again inside GetRenamedPaths is allowed because Monitor locks are
            // reentrant on the same thread.
            lock (_lstWatcherRenamedFiles)
            {
                p = GetRenamedPaths();
            }

            // Renames already removed from the dictionary are lost when bShouldStartOMForRename is
            // false.
            if (p.Count > 0 && bShouldStartOMForRename)
            {
                #region Send Rename Info to Online Manager

                vCallOnlineRename(p);

                #endregion
            }

            oOnlineRenameTimer.Enabled = true;
        }

        private void OnCheckUploadArchive(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            // Check difference between last time and now
            // If its greater than set limit, archieve settings and configs using seperate thread and then upload to cloud
            // This archieval and upload should not block the main backup work
            Settings.GetInstance().LoadArchiveConfig();
            Settings settings = Settings.GetInstance();
            // Elapsed time since the last successful archive upload, in local time.
            TimeSpan difference = DateTime.Now - settings.archiveConfig.lastArchiveUploadDate;
            int uploadDayspan = 7;
            try
            {
                // The span comes from "AppConfig:ArchiveSpanInDays", and a non-numeric value falls
                // back to 7. Convert.ToInt32 returns 0 for a null string, which would make every
                // tick qualify.
                uploadDayspan = Convert.ToInt32((string)Settings.GetInstance().GetValue("AppConfig:ArchiveSpanInDays", Settings.SettingsType.String));
            }
            catch (Exception)
            {
                uploadDayspan = 7;
            }
                      
            // For example, a last upload 8.5 days ago with a 7-day span starts an archive.
            if (difference.TotalDays >= uploadDayspan)
            {
                // Invoke seperate thread only if proper condition met
                if (_uploadArchiveThread == null || !_uploadArchiveThread.IsAlive)
                {
                    CoreStaticMembers.ologger.LogToFile("Days since last backup archive successfully uploaded: " + difference.TotalDays);
                    _uploadArchiveThread = new Thread(UploadArchive);
                    _uploadArchiveThread.Start();
                }
            }
        }

        /// <summary>
        /// Runs on its own thread and creates a new BackupDataArchiveManager on each run, replacing
        /// the one held in _backupArchiveManager.
        /// </summary>
        private void UploadArchive()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            CoreStaticMembers.ologger.LogToFile("Start archiving backup settings and upload");            
            _backupArchiveManager = new Dalvonia.ContinueBackupManager.BackupDataArchiveManager();
            // Start asynchronous archive and upload of settings and backup configs irerspective of the previous and current backup status, whether new backup or failed attempt
            _backupArchiveManager.ArchiveBackupData();          
        }

        /// <summary>
        /// Receives parallel arrays indexed together: encoded original paths, result codes, encoded
        /// cache names and server ids. For each DEDUPLICATION_FAILED entry the file is compressed
        /// or copied locally, its ._GSxml marker is moved or deleted, and the thread waits while
        /// the backup cache is full. After each file one dedup-temp slot is released.
        /// </summary>
        private void oCheckDeDupOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery = false)
        {
            #region Check Dedup

            // The forced-VSS extension list is not kept; only the block-level extension list is
            // used below.
            oSettings.GetForcedVSSExts();
            List<string> lstBlockLevelExts = oSettings.GetForcedBlockLevelExts();
            bool bIsFile = false;

            string sGSXml = string.Empty;
            for (int i = 0; i < filesName.Length; ++i)
            {
                try
                {
                    // The body repeats only while bBackupManagerResumed is set and bIsFile came
                    // back true; otherwise each file gets one pass.
                    do
                    {
                        // Blocks here while mrePauseEvent is reset, i.e. while the backup is
                        // paused.
                        mrePauseEvent.WaitOne();

                        CoreStaticMembers.ologger.LogToFile("File Not Found Remotely :" + filesName[i] + "   ErrorCode : " + errorCode[i], JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                        if (errorCode[i] == DalvoniaErrorCodes.DEDUPLICATION_FAILED)
                        {
                            // The marker and final names come from the decoded cache name. For
                            // example, decoded "abc.docx" gives sGSXml "abc.docx._GSxml" and
                            // sFinalDest "abc.docx.GSxml" inside BackupCacheFolderPath.
                            string sOriginalFilePath = Upload.sDecodeFrom64(filesName[i]);
                            string sNewFileName = Upload.sDecodeFrom64(sArrFilesGUIDz[i]);
                            sGSXml = Upload.sDecodeFrom64(sArrFilesGUIDz[i]) + "._GSxml";
                            string sFinalDest = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sGSXml) + ".GSxml");

                            bIsFile = false;
                            // Thumbnail entries (.sgsthumb) are not compressed; they are moved
                            // from Temp into the cache instead.
                            if (Path.GetExtension(sNewFileName) != ".sgsthumb")
                            {
                                // In recovery the decoded original path is used directly as the
                                // cache name; otherwise the name is the hash of the path plus the
                                // extension plus ".GSxml". If that metadata is already queued, the
                                // file is skipped and its marker deleted.
                                if (!File.Exists(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, bIsRecovery ? sOriginalFilePath : (HashGenerator.sComputeHashForString(sOriginalFilePath) + Path.GetExtension(sOriginalFilePath) + ".GSxml"))))
                                {
                                    bool bVSSEnabled = false;
                                    FileInfo fi = new FileInfo(sOriginalFilePath);
                                    string ext = fi.Extension.ToLower();

                                    // VSS is used only when EnableVSSForFile returns ForceVSS.
                                    bVSSEnabled = EnableVSSForFile(sOriginalFilePath) == VSSError.ForceVSS;

                                    // Loads the local drive list on demand and polls every 200 ms
                                    // while enumeration runs, so IsDriveLocal below sees a filled
                                    // list.
                                    if (!LocalDrivesEnumHandler.IsListLoaded)
                                    {
                                        LocalDrivesEnumHandler.LoadLocalDrivesList();
                                        while (!LocalDrivesEnumHandler.IsListLoaded && LocalDrivesEnumHandler.IsEnumerating)
                                        {
                                            Thread.Sleep(200);
                                        }
                                    }

                                    // Forced VSS is dropped for paths on drives that are not
                                    // local.
                                    if (bVSSEnabled && !LocalDrivesEnumHandler.IsDriveLocal(fi.FullName))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fi.FullName);
                                        bVSSEnabled = false;
                                    }

                                    bool isBlFile = false;
                                    // A file is block-level when its lower-cased extension is in
                                    // the forced list and its size exceeds MinBlSize. Length
                                    // throws for a missing file, and the per-file catch then
                                    // deletes the marker.
                                    if (!string.IsNullOrEmpty(ext) && lstBlockLevelExts.Contains(ext))
                                    {
                                        FileInfo afi = new FileInfo(sOriginalFilePath);
                                        if (afi != null && afi.Length > MinBlSize)
                                        {
                                            isBlFile = true;
                                        }
                                        else
                                        {
                                            isBlFile = false;
                                        }
                                    }

                                    if (bVSSEnabled)
                                    {
                                        #region Copy From VSS

                                        try
                                        {
                                            // With CES off, the snapshot path goes to
                                            // vProcessFile. With CES on, only non-block-level
                                            // files are processed, via sProcessVSSFileForCES.
                                            // Block-level CES files are not processed here, and
                                            // bIsFile stays false.
                                            bool done = oSettings._DalvoniaCESConfig.CESEnabled;
                                            if (!done)
                                            {
                                                string sVssPath = null;
                                                lock (VssInstanceLock)
                                                {
                                                    // The VSS manager singleton is created lazily and
                                                    // queried under VssInstanceLock, so concurrent
                                                    // callbacks share one instance.
                                                    if (_VSSManager == null)
                                                    {
                                                        _VSSManager = VSSSnapshotManager.GetInstance();
                                                        _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                    }
                                                    _VSSManager.GetVssVolumePath(sOriginalFilePath, ref sVssPath);
                                                }

                                                // With no snapshot path the plain file is processed
                                                // without VSS and the server id is passed, just as
                                                // on the non-VSS path.
                                                if (String.IsNullOrEmpty(sVssPath))
                                                {
                                                    // If VSS failed to create snapshot/enable writer, do not give vss path just not give the file alone and upload
                                                    _ICompressorBackupPlugin.vProcessFile(fi, Path.GetFileNameWithoutExtension(sNewFileName), false, out bIsFile, _ColdStorageVal, false, sArrFilesIDzFromServer[i]);
                                                }
                                                else
                                                {
                                                    // When a snapshot path exists, null is passed
                                                    // instead of the server id.
                                                    _ICompressorBackupPlugin.vProcessFile(sOriginalFilePath, sVssPath, Path.GetFileNameWithoutExtension(sNewFileName), false, out bIsFile, _ColdStorageVal, false, null);
                                                }
                                            }
                                            else
                                            {
                                                if (!isBlFile)
                                                {
                                                    string sVssPath = null;
                                                    lock (VssInstanceLock)
                                                    {
                                                        if (_VSSManager == null)
                                                        {
                                                            _VSSManager = VSSSnapshotManager.GetInstance();
                                                            _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                        }
                                                        _VSSManager.GetVssVolumePath(sOriginalFilePath, ref sVssPath);
                                                    }
                                                    if (String.IsNullOrEmpty(sVssPath))
                                                    {
                                                        // If VSS failed to create snapshot/enable writer, do not give vss path just not give the file alone and upload
                                                        _ICompressorBackupPlugin.vProcessFile(fi, Path.GetFileNameWithoutExtension(sNewFileName), false, out bIsFile, _ColdStorageVal, false, sArrFilesIDzFromServer[i]);
                                                    }
                                                    else
                                                    {
                                                        _ICompressorBackupPlugin.sProcessVSSFileForCES(sOriginalFilePath, sVssPath, Path.GetFileNameWithoutExtension(sNewFileName), false, out bIsFile, _ColdStorageVal, false, null);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Errors from VSS or compression are logged and not
                                            // rethrown; bIsFile keeps its value from before the
                                            // call and the steps below still run.
                                            CoreStaticMembers.ologger.LogToFile("Failed to copy/compress File from VSS path", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.CheckDedupe);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.CheckDedupe);
                                        }

                                        #endregion Copy From VSS
                                    }
                                    else
                                    {
                                        // Without VSS the same CES rule applies: block-level files
                                        // are not processed when CES is on.
                                        bool bcesenabled = oSettings._DalvoniaCESConfig.CESEnabled;
                                        if (!bcesenabled)
                                        {
                                            _ICompressorBackupPlugin.vProcessFile(fi, Path.GetFileNameWithoutExtension(sNewFileName), false, out bIsFile, _ColdStorageVal, false, sArrFilesIDzFromServer[i]);
                                        }
                                        else
                                        {
                                            if (!isBlFile)
                                            {
                                                _ICompressorBackupPlugin.vProcessFile(fi, Path.GetFileNameWithoutExtension(sNewFileName), false, out bIsFile, _ColdStorageVal, false, sArrFilesIDzFromServer[i]);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // File Exists in Backup cache as HASH - Do Nothing and Let the Backup Manager Take care of that
                                    CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sGSXml, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                                    try
                                    {
                                        File.Delete(sGSXml);
                                    }
                                    catch
                                    { }
                                }
                            }
                            else
                            {
                                // The thumbnail is moved from Temp (".Sgsthumb") to the cache
                                // (".sgsthumb") unless the destination already exists.
                                string sHashFile = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileNameWithoutExtension(sNewFileName) + ".Sgsthumb");
                                string sDestFile = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sNewFileName) + ".sgsthumb");

                                if (!File.Exists(sDestFile))
                                {
                                    File.Move(sHashFile, sDestFile);
                                }
                            }
                            #region Remove From List sending to Online Manager
                            if (!bIsFile) // In Case of IOExceptions etc we have to leave this file, dont remove from Global List
                            {
                                try
                                {
                                    // Counts the file toward this run's backup-cache total.
                                    Interlocked.Increment(ref nBackupCacheFilesCount);       // It will remain local to this BackupRun session only
                                }
                                catch
                                { }

                                if (oSettings._DalvoniaCESConfig.CESEnabled)
                                {
                                    try
                                    {
                                        // Under CES the server id is stored against the original
                                        // path and both marker spellings are deleted; any failure
                                        // is ignored.
                                        CoreStaticMembers.oCSHandler.vUpdateFileIDFromServer(sArrFilesIDzFromServer[i], sOriginalFilePath);
                                        File.Delete(sGSXml);
                                        File.Delete(sGSXml.Replace("._GSxml", ".GSxml"));
                                    }
                                    catch (Exception)
                                    { }
                                }
                                else
                                {
                                    // Move gsxml from temp to backup cache if the _GSXml is there in backup cache i.e. _GSxml because of DeDup intime & eary
                                    // If backup cache does not contain hence _GSXml does not exists at its expected position then skip gsxml , remove from
                                    // temp directory.
                                    // This way, no _GSxml or gsxml remains in temp to be flushed into backupcache, reason being the file will be Deduped
                                    // on cloud if does not already exist and a GSXml will only be formed on the cloud server for that file even if it does not exist
                                    if (File.Exists(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sGSXml))))
                                    {
                                        // The marker is promoted into the cache as .GSxml only
                                        // when its data file is already in the cache and no .GSxml
                                        // exists yet; otherwise it is deleted.
                                        if (!File.Exists(sFinalDest))
                                        {
                                            File.Move(sGSXml, sFinalDest);
                                        }
                                        else
                                        {
                                            CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sGSXml, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                                            try
                                            {
                                                File.Delete(sGSXml);
                                            }
                                            catch
                                            { }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            File.Delete(sGSXml);
                                        }
                                        catch
                                        { }
                                    }
                                }
                                #region Freeze Temp Until Server Ready No other trigger to Dedup would be requried
                                // Use Simple While Loop at the cost of tiny extra cache check still better for consistency
                                bool bShowBackupCahceWarn = true;
                                bool bShouldBreak = false;
                                // While the cache is over its limit, each pass waits up to 5 s on
                                // eventCahcelimitReached. A signal, an abort or a null event ends
                                // the loop.
                                while (bBackupCachelimitReached(false))
                                {
                                    if (bBackupManagerAborted)
                                    {
                                        break;
                                    }

                                    if (bShowBackupCahceWarn)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                                        bShowBackupCahceWarn = false;
                                    }

                                    if (eventCahcelimitReached != null && !eventCahcelimitReached.WaitOne(5000))
                                    {
                                        // A missing or dead upload thread, or no upload progress
                                        // for over 300 seconds (e.g. 6 minutes), is treated as a
                                        // hang and stops the wait.
                                        if (oUploadThread == null || !oUploadThread.IsAlive)
                                        {
                                            bShouldBreak = true;
                                            break;
                                        }

                                        // Check Upload Last Activity time
                                        if(oUploadOnlineHandler != null)
                                        {
                                            DateTime lastUpdate = ((Upload)oUploadOnlineHandler).LastProgressUpdate;
                                            CoreStaticMembers.ologger.LogToFile("Upload last update: " + ((Upload)oUploadOnlineHandler).LastProgressUpdate.ToString());
                                            if ((DateTime.Now - lastUpdate).TotalSeconds > 300)
                                            {
                                                CoreStaticMembers.ologger.LogToFile("Upload handler seems to be not running");
                                                bShouldBreak = true;
                                                break;
                                            }
                                        }                                        
                                                                                
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue check", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                // show backupam has to restart backup resulting in a hang
                                if (bShouldBreak)
                                {
                                    // CheckCache runs if anyone has subscribed. The exception
                                    // thrown next is caught by this method's own per-file catch,
                                    // which deletes the marker and moves on to the next index
                                    // without releasing a semaphore slot.
                                    if (CheckCache != null)
                                    {
                                        // call backupmanager to restart
                                        CheckCache();
                                    }
                                    // throw Exception to the onlinehandler that will raise ex to the BM - to be caugth in backupmanager outer layer
                                    throw new Exception("Backup Hang detected. Cache limit reached with no files to upload");
                                }
                                #endregion                                                
                            }
                            #endregion Remove From List sending to Online Manager
                        }
                        // After each pass the handler waits for resume. On abort it returns at
                        // once, skipping the semaphore release for this file and handling no later
                        // files.
                        mrePauseEvent.WaitOne();
                        if (bBackupManagerAborted)
                        {
                            return;
                        }
                    }
                    while (bBackupManagerResumed && bIsFile != false);
                    // One dedup-temp slot is released for each file that leaves the loop; a
                    // release beyond the maximum count is ignored.
                    try
                    {
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    { }
                }
                catch (Exception ex)    // This one Some mysterious Exception is resulting in processing loop breakout 15-Sep-09
                {
                    // On any error, the marker named in sGSXml is deleted if a name has been set.
                    // sGSXml is not reset between files.
                    if (sGSXml != string.Empty)
                    {
                        CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping processing the _GSXML for the file : " + sGSXml + "  Ex.message :" + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.UploadReport);
                        try
                        {
                            File.Delete(sGSXml);
                        }
                        catch
                        { }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Forwards hash-plugin errors unchanged to the manager's error event.
        /// </summary>
        void __IHashGeneratorPlugin_BakupPluginErrorOcurredEvent(LanreNor.DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        /// <summary>
        /// Action-complete responses are received and ignored.
        /// </summary>
        void oUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
        }
        #endregion Event Handlers
    }
}
