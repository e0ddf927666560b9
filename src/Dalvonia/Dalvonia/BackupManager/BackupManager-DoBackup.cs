/*
 * Runs one backup worker's whole life: it waits for a start signal, empties the backup cache
 * directory, prepares cold-storage checks, extension rules and a VSS snapshot manager, and then
 * pulls items from m_backupList one at a time. Each file takes one of two routes. The whole-file
 * route goes through the hash generator plugin. The block-level route goes through the compressor
 * plugin as either an rsync signature/delta or an xdelta base/delta. Content is read from a VSS
 * snapshot path when VSS applies. When nothing is left to process and no GSxml files are pending,
 * the worker commits hybrid transactions, saves state, schedules the next run and blocks until
 * eventRunBackupNow fires again. Shared flags, three locks and several wait handles coordinate it
 * with the populator, uploader, scheduler and UI threads.
 */
namespace Dalvonia.BackupManager
{
    using System;
    using VSSManager;
    using DataXMlHandler;
    using CommonTypes;
    using System.IO;
    using System.Threading;
    using LanreNor;
    using System.Windows.Forms;
    using Dalvonia.Scheduler;


    using System.Security.Cryptography;
    using System.Xml.Serialization;
    using Dalvonia.DeltaManagers;
    using Dalvonia.xDeltaManager;
    using Ionic.Zip;
    using System.Data.SQLite;
    using Microsoft.Win32.TaskScheduler;


    /// <summary>
    /// The class BackupManager.
    /// </summary>
    internal partial class BackupManager
    {

        /// <summary>
        /// Does the backup.
        /// </summary>
        private void DoBackup()
        {
            // Sets the worker thread to the invariant culture (an empty culture name), so
            // formatting of numbers and dates on this thread does not follow the user's regional
            // settings.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            #region Initialize Backup variables

            // An abort requested before the worker starts returns at once, before any progress is
            // reported or the scheduler is signalled.
            if (bBackupManagerAborted)
            {
                return;
            }

            // Reports the Initilaized state to the UI before parking, so the display shows an idle
            // manager while this thread waits for the first run.
            vSendGenericUIProgress(BackupProgressState.Initilaized);

            // The manager marks itself as finished while parked. The flag is cleared only after
            // eventRunBackupNow is signalled, so any code polling bBackupManagerFinished sees an
            // idle manager during this wait.
            bBackupManagerFinished = true;

            // Releases whoever waits on the scheduler's eventBackupInitilaized. The next line then
            // blocks this thread until other code sets eventRunBackupNow.
            BackupScheduler.eventBackupInitilaized.Set();

            eventRunBackupNow.WaitOne();

            // Both status flags are cleared only after the run signal, so the manager is reported
            // as active from this point on.
            bBackupManagerFinished = false;

            bBackupManagerWaiting = false;

            // The abort flag is checked again because it can be set while this thread was blocked
            // on eventRunBackupNow.
            if (bBackupManagerAborted)
            {
                return;
            }

            // IsDriveLocal is used later to decide whether a VSS snapshot can be used for a path,
            // so the local drive list must be loaded before any file is processed.
            if (!LocalDrivesEnumHandler.IsListLoaded)
            {
                LocalDrivesEnumHandler.LoadLocalDrivesList();
                // Polls every 200 ms until the list is loaded or enumeration stops. If enumeration
                // ends without loading the list, the loop still exits and the backup continues
                // with the list unloaded.
                while (!LocalDrivesEnumHandler.IsListLoaded && LocalDrivesEnumHandler.IsEnumerating == true)
                {
                    System.Threading.Thread.Sleep(200);
                    continue;
                }
            }
            #endregion

            #region Checkpoint DeDup GSXML and Remove Pending files
            string[] sArrCheckPointedIDedupGsxml;
            DalvoniaErrorCodes[] sArrRetunedErrorCodes;
            // Asks the recovery object to check for dedup GSXML files left pending by an earlier
            // run. The returned checkpointed names and error codes are not used anywhere else in
            // this method.
            oRecoveryObject.sArrCheckForPendingCheckDeDupGSXML(out sArrCheckPointedIDedupGsxml, out sArrRetunedErrorCodes);
            #endregion

            #region Delete all files from backupcache

            CoreStaticMembers.ologger.LogToFile("BEGIN DELETING ALL FILES FROM BACKUP CACHE");

            // Only files directly in the cache directory are deleted, because Directory.GetFiles
            // without a search option does not descend into subdirectories.
            string[] sBackupCacheFiles = Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
            foreach (string fsiObject in sBackupCacheFiles)
            {
                try
                {
                    // A file that cannot be deleted is logged and skipped, so one locked file does
                    // not stop the cleanup of the rest.
                    File.Delete(fsiObject);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DoBackup ... Unable to Delete the file : " + fsiObject + " ... Ex.Message ::: " + ex.Message);
                }
            }

            CoreStaticMembers.ologger.LogToFile("END DELETING ALL FILES FROM BACKUP CACHE");
            #endregion
            // Switches the UI to list creation, then blocks until the files populator sets
            // MrePopulaterStart, so fetching items below never starts before population has begun.
            vSendGenericUIProgress(BackupProgressState.CreatingList);
            oFilesPopulator.MrePopulaterStart.WaitOne();

            Settings _settings = Settings.GetInstance();
            // The cold storage validator is rebuilt for every run under _coldStorageLock, because
            // the per-file checks and the block-level verification below read it under the same
            // lock.
            lock (_coldStorageLock)
            {
                _ColdStorageVal = null;
                // A validator exists only when cold storage is enabled or StorageType is above 1.
                // Otherwise it stays null, the per-file cold-storage check is skipped, and null is
                // passed to the plugins.
                if (_settings._Configurations.EnableColdStorage || _settings._Configurations.StorageType > 1)
                {
                    _ColdStorageVal = new ColdStorageValidator(_settings._DalvoniaPaths.DataXMLPath);
                }
            }

            // Both preparations run once per run, before the item loop, so the stream, VSS and
            // block-level rules consulted per file below are ready before the first file is
            // examined.
            ReloadExtensionsList();
            InitializeHybridFiltersManager();

            // The VSS manager is created lazily under VssInstanceLock, the same lock used whenever
            // a snapshot path is requested or the snapshot is disposed.
            lock (VssInstanceLock)
            {
                if (_VSSManager == null)
                {
                    _VSSManager = VSSSnapshotManager.GetInstance();
                    _VSSManager.SetLog(CoreStaticMembers.ologger);
                }

                // Subscribes the snapshot-creation handler. The end-of-run code detaches this
                // handler before replacing the manager and reattaches it afterwards.
                _VSSManager.CreatingVssSnapshtEvent += new VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
            }

            bHandleNetworkConnection(false);
            try
            {
                // iPointer counts the items started in this run. It is consulted only while
                // paused, when GetAt re-reads the item at that index instead of advancing the
                // list.
                int iPointer = 0;
                // Reads the first entry before the loops begin. fsiObject stays null when the list
                // is empty or the first entry has no file.
                BackupItem oBackupItem = m_backupList.FetchFirst();
                FileSystemInfo fsiObject = oBackupItem == null ? null : oBackupItem.fsiFile;

                // isSkippedLast records whether the most recent fetched item was skipped, either
                // because it is not manually watched or because it is being modified. The
                // end-of-list test accepts that as a reason to finish even when the list still
                // holds entries.
                bool isSkippedLast = false;

                // The outer loop runs until abort. After each inner pass it dumps the list to
                // disk, commits hybrid transactions and sleeps one second before fetching again.
                while (!bBackupManagerAborted)
                {
                    // The inner loop processes one item per iteration and leaves through a break
                    // when no item was returned, on an unhandled exception with no current file,
                    // or on abort.
                    while (!bBackupManagerAborted)
                    {
                        PendingReason reason;
                        //// moves to next item

                        bErrorOccurred = false;
                        try
                        {
                            // While not paused the list advances normally, and reason reports why
                            // the entry was pending. A RetryVSS reason forces VSS further down.
                            if (bBackupManagerPaused == false)
                            {
                                oBackupItem = m_backupList.FetchNextWithReason(out reason);
                                fsiObject = oBackupItem == null ? null : oBackupItem.fsiFile;
                            }
                            else // if backup is paused , do not fetchnext ... fetch the current indexed item
                            {
                                // While paused, the item at iPointer is read again without
                                // advancing, so after the pause event is released the same
                                // position is processed.
                                oBackupItem = m_backupList.GetAt(iPointer, out reason);
                                fsiObject = oBackupItem == null ? null : oBackupItem.fsiFile;
                            }

                            if (oBackupItem != null)
                            {
                                isSkippedLast = false;
                                // An item already marked Processed is skipped before the pause
                                // wait, and the loop goes straight on to fetch the following item.
                                if (oBackupItem.enumFileStatus == BackupItemStatus.Processed)
                                {
                                    continue;
                                }
                            }

                            // Blocks here while the pause event is reset. Fetching happens before
                            // this wait, so resuming continues with the item read by GetAt.
                            mrePauseEvent.WaitOne();

                            if (fsiObject != null)
                            {
                                FileAttributes fileAttrib = fsiObject.Attributes;
                                // Directory entries are dropped from the list and never processed.
                                // Only files continue past this point, which keeps the FileInfo
                                // casts below valid.
                                if ((fileAttrib & FileAttributes.Directory) > 0)
                                {
                                    m_backupList.RemoveEntry(fsiObject);
                                    continue;
                                }

                                // Files that the versioning manager does not report as manually
                                // watched are skipped without being removed from the list, and
                                // isSkippedLast is set so the end-of-list test can finish the run.
                                if (!CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)fsiObject))
                                {
                                    isSkippedLast = true;
                                    continue; // no need to process system watched file only manual files are allowed.
                                }

                                // From here on the item counts as started: processing is flagged,
                                // completion is cleared and the pause index advances by one.
                                bProcessingStarted = true;
                                bBackupManagerCompleted = false;
                                iPointer++;

                                // Looks up the lower-cased extension in the stream rules. A
                                // thumbnail is wanted only if the rule asks for one and
                                // Settings.NeedGenerateThumb accepts the file length.
                                var oExt = FilesExtensions.oSearchForExtensionOnFilesLists(fsiObject.Extension.ToLower(), this.oCurrentIncludeHandler.DicStreamRulesExtensions);
                                bool bStreamThumb = false;
                                if (oExt != null)
                                    bStreamThumb = oExt.bGenerateThumbnail && Settings.NeedGenerateThumb(((FileInfo)fsiObject).Length);

                                // Thumbnails are produced only when the stream feature is enabled
                                // as well. The size test is repeated before generation.
                                if (bStreamThumb && oSettings._Configurations.EnableStream)
                                {
                                    if (Settings.NeedGenerateThumb(((FileInfo)fsiObject).Length))
                                    {
                                        // Generates the thumbnails for the file, uploads them, and
                                        // stores their small and large hashes on the hash
                                        // generator plugin before the file itself is processed.
                                        var oThumbsManger = new ThumbnailsManager(fsiObject.FullName);
                                        oThumbsManger.vGenerateThumbs();
                                        vUploadThumbs();
                                        _IHashGeneratorPlugin.SmallThumbnailHash = oThumbsManger.sSmallThumbHash;
                                        _IHashGeneratorPlugin.LargeThumbnailHash = oThumbsManger.sLargeThumbHash;

                                    }
                                }
                                bool bEnableVSS = false;
                                bool bforceBL = false;
                                string extension = fsiObject.Extension.ToLower();

                                CoreStaticMembers.ologger.LogToFile("Checking VSS and BL rules for extension: " + extension);

                                // The cold-storage classification is computed under
                                // _coldStorageLock and passed through
                                // Settings.ValidateColdStorageitem. Here it is only logged, while
                                // the validator itself is handed to the plugins.
                                bool isColdStorageFile = false;
                                lock (_coldStorageLock)
                                {
                                    if (_ColdStorageVal != null)
                                    {
                                        isColdStorageFile = _ColdStorageVal.IsColdStorageFile(fsiObject.FullName);
                                        isColdStorageFile = Settings.ValidateColdStorageitem(isColdStorageFile);
                                    }
                                }
                                CoreStaticMembers.ologger.LogToFile("Is Cold Storage file: " + isColdStorageFile.ToString());

                                // extensionsLock guards aBLExtensions and the VSS rules while they
                                // are read. The continue inside this block still releases the
                                // lock, because a lock statement exits through a finally.
                                lock (extensionsLock)
                                {
                                    // EnableVSSForFile decides per path: SkipFile skips the file
                                    // for this pass, ForceVSS turns VSS on, and any other result
                                    // leaves VSS off unless the entry was pending with a RetryVSS
                                    // reason.
                                    var e = EnableVSSForFile(fsiObject.FullName);

                                    if (e == BackupManager.VSSError.SkipFile)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File is being modified, skip");
                                        isSkippedLast = true;
                                        continue;
                                    }
                                    bEnableVSS = e == BackupManager.VSSError.ForceVSS || reason == PendingReason.RetryVSS;
                                    CoreStaticMembers.ologger.LogToFile("Force VSS on file: " + bEnableVSS.ToString());

                                    // Block-level backup is forced only for extensions in
                                    // aBLExtensions whose length is strictly greater than
                                    // MinBlSize. A file exactly MinBlSize bytes long is therefore
                                    // backed up whole.
                                    if (!string.IsNullOrEmpty(extension) && aBLExtensions.Contains(extension))
                                    {
                                        FileInfo f = (FileInfo)fsiObject;
                                        if (f == null || f.Length > MinBlSize)
                                        {
                                            bforceBL = true;
                                        }
                                        else
                                        {
                                            CoreStaticMembers.ologger.LogToFile("File size is less than 5 MB, will not be taken as block level");
                                            bforceBL = false;
                                        }
                                    }
                                    CoreStaticMembers.ologger.LogToFile("Force xDelta on file: " + bforceBL.ToString());
                                }

                                // VSS is kept only for paths that LocalDrivesEnumHandler reports
                                // as local drives. Other paths fall through to the non-VSS branch
                                // and are read directly.
                                if (bEnableVSS && !LocalDrivesEnumHandler.IsDriveLocal(fsiObject.FullName))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fsiObject.FullName);
                                    bEnableVSS = false;
                                }

                                // In the VSS branch, content is read from the snapshot path
                                // VssVolumePath. The original FullName remains the key for path
                                // hashes, versioning records, signatures and cache file names.
                                if (bEnableVSS)
                                {
                                    try
                                    {
                                        // We'll calculate the hash & store streams using VSS path if this file was vss enabled. 
                                        // But we if VssVolumePath is given back as null. We'll fall back to original path to calculate hash
                                        string VssVolumePath = null;
                                        try
                                        {
                                            // The snapshot path is requested under VssInstanceLock
                                            // so the manager cannot be disposed or replaced by the
                                            // end-of-run code while it is in use.
                                            lock (VssInstanceLock)
                                            {
                                                if (_VSSManager != null)
                                                {
                                                    _VSSManager.GetVssVolumePath(fsiObject.FullName, ref VssVolumePath);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure to get the snapshot path is only logged.
                                            // The finally block below then makes the file be read
                                            // from its original path.
                                            CoreStaticMembers.ologger.LogToFile("Failed to generate vss path, will try with normal path", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                            CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                        }
                                        finally
                                        {
                                            // Runs whether or not the call threw. It guarantees a
                                            // non-empty VssVolumePath by falling back to the
                                            // original full path when no snapshot path came back.
                                            if (string.IsNullOrEmpty(VssVolumePath))
                                            {
                                                VssVolumePath = fsiObject.FullName;
                                            }
                                        }


                                        if (bforceBL)
                                        {
                                            #region VSS and Delta module (not passing source directly)
                                            // We'll calculate the hash & store streams using VSS path
                                            if (CoreStaticMembers.oVersioningManager != null)
                                            {
                                                ulong ulTempHash = HashGenerator.sComputeHashForString(fsiObject.FullName);
                                                if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulTempHash))
                                                {
                                                    LanreNor.VersioningInfo tempVersioningInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulTempHash];
                                                    if (tempVersioningInfo != null)
                                                    {
                                                        lock (_coldStorageLock)
                                                        {
                                                            this.VerifyBlockLevelSingleFileStorage(tempVersioningInfo, _ColdStorageVal);
                                                        }
                                                    }
                                                }
                                            }


                                            // GetBlockLevelType chooses between the rsync method,
                                            // with a signature file and deltas, and the xdelta
                                            // method, with a base file and deltas.
                                            BlockLevelManager.BlockLevelType useSignature = BlockLevelManager.GetBlockLevelType(fsiObject.FullName);
                                            if (useSignature == BlockLevelManager.BlockLevelType.Rsync)
                                            {
                                                vSendXDeltaOPorogress(fsiObject.FullName);
                                                ulong ulTempHash = HashGenerator.sComputeHashForString(fsiObject.FullName);
                                                // A file counts as new when the versioning cache has
                                                // no record for its path hash. It also counts as new
                                                // when the record lacks the RSyncDelta flag while a
                                                // signature file exists. For example, a record with
                                                // flags lacking RSyncDelta plus an existing
                                                // signature leads to a fresh signature and full
                                                // upload, not a delta.
                                                bool thisIsNewFile = true;
                                                if (CoreStaticMembers.oVersioningManager != null)
                                                {
                                                    thisIsNewFile = !CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulTempHash);
                                                    if (!thisIsNewFile)
                                                    {
                                                        var vf = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulTempHash];
                                                        if ((((int)vf.m_flags & (int)FileFlags.FlagsNumbers.RSyncDelta) != (int)FileFlags.FlagsNumbers.RSyncDelta)
                                                            && File.Exists(RSyncManager.GetSignatureFilePath(fsiObject.FullName)))
                                                        {
                                                            thisIsNewFile = true;
                                                        }
                                                    }
                                                }
                                                // A delta is produced only when a signature file
                                                // exists and the file is not new. In every other
                                                // case the else branch regenerates the signature and
                                                // uploads the whole source.
                                                if (File.Exists(RSyncManager.GetSignatureFilePath(fsiObject.FullName)) && thisIsNewFile == false)
                                                {
                                                    // The delta's cache name is the decimal hash of the
                                                    // original full path plus the .zxd suffix, placed in
                                                    // the backup cache directory.
                                                    string uploadPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiObject.FullName).ToString());
                                                    uploadPath += ".zxd";
                                                    // Leftovers from earlier delta work are removed
                                                    // first, with the true flag, so DoRsync starts from
                                                    // a clean state for this path.
                                                    _rsManager.RemoveDeltaResidues(fsiObject.FullName, true);

                                                    string deltaFile = string.Empty;
                                                    RSyncManager.ErrorCodes erroCode = _rsManager.DoRsync(fsiObject.FullName, out deltaFile, VssVolumePath);
                                                    // The delta is used only if DoRsync returns Success
                                                    // and the delta file exists. Otherwise leftovers are
                                                    // removed and an exception is thrown, which the
                                                    // catch below reports as FailedToCopyFile.
                                                    if (erroCode != RSyncManager.ErrorCodes.Success || string.IsNullOrEmpty(deltaFile) || !File.Exists(deltaFile))
                                                    {
                                                        _rsManager.RemoveDeltaResidues(fsiObject.FullName, true);
                                                        throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", fsiObject.FullName, erroCode.ToString()));
                                                    }
                                                    FileInfo fiDelta = new FileInfo(deltaFile);

                                                    // Describes the delta as a non-source rsync
                                                    // block-level piece whose cost is the delta's own
                                                    // length rather than the original file's.
                                                    CompressorFileInfo fiDeltaInfo = new CompressorFileInfo();
                                                    fiDeltaInfo.SourceFileInfo = fiDelta;
                                                    fiDeltaInfo.sOriginalFilePath = fsiObject.FullName;
                                                    fiDeltaInfo.bIsBlockLevel = true;
                                                    fiDeltaInfo.bIsBlockLevelRSync = true;
                                                    fiDeltaInfo.bIsBlockSource = false;
                                                    fiDeltaInfo.bUseThisFileCost = true;
                                                    fiDeltaInfo.nFileCost = fiDelta.Length;

                                                    _ICompressorBackupPlugin.vProcessFile(fiDeltaInfo, uploadPath, true, out bErrorOccurred, _ColdStorageVal, false);
                                                    // On a compressor error, the block-level leftovers
                                                    // for this path are removed and the partial upload
                                                    // file is deleted from the cache.
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        File.Delete(uploadPath);
                                                    }
                                                }
                                                else
                                                {
                                                    //We need to generate signature and upload to server
                                                    String sDeDupPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiObject.FullName).ToString());
                                                    // Leftovers are removed with the false flag before a
                                                    // new signature is built.
                                                    _rsManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                    string signaturePath = string.Empty;


                                                    RSyncManager.ErrorCodes errorCode = _rsManager.DoRsync(fsiObject.FullName, out signaturePath, VssVolumePath);
                                                    // Signature creation must return
                                                    // SuccessSignatureCreated and leave an existing
                                                    // signature file. Any other result throws after
                                                    // cleanup, and the file is reported as failed.
                                                    if (errorCode != RSyncManager.ErrorCodes.SuccessSignatureCreated || string.IsNullOrEmpty(signaturePath) || !File.Exists(signaturePath))
                                                    {
                                                        _rsManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", fsiObject.FullName, errorCode.ToString()));
                                                    }
                                                    FileInfo fiSource = new FileInfo(fsiObject.FullName);

                                                    // The full source is sent as an rsync block source.
                                                    // VssVolumePath is passed as sVolumeSource, and
                                                    // bUseThisFileCost is false, so no separate cost is
                                                    // given.
                                                    CompressorFileInfo fiSourceInfo = new CompressorFileInfo();
                                                    fiSourceInfo.SourceFileInfo = fiSource;
                                                    fiSourceInfo.sVolumeSource = VssVolumePath;
                                                    fiSourceInfo.sOriginalFilePath = fsiObject.FullName;
                                                    fiSourceInfo.bIsBlockLevel = true;
                                                    fiSourceInfo.bIsBlockLevelRSync = true;
                                                    fiSourceInfo.bIsBlockSource = true;
                                                    fiSourceInfo.bUseThisFileCost = false;

                                                    _ICompressorBackupPlugin.vProcessFile(fiSourceInfo, sDeDupPath, true, out bErrorOccurred, _ColdStorageVal, false);
                                                    // A failed source upload removes leftovers for the
                                                    // path and deletes the cache file named after the
                                                    // path hash.
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        File.Delete(sDeDupPath);
                                                    }
                                                }

                                            }

                                            else
                                            {
                                                string sDeltaOutputPath = string.Empty;
                                                #region Add changeMarker if newVersion started
                                                xdeltaManager.ErrorCodes oErrorCode = xdeltaManager.ErrorCodes.ErrFailedxDelta;
                                                // xdelta is attempted only when IsUseXdeltaOnFile
                                                // returns ErrSuccess. Otherwise the code is set to
                                                // ErrStartNewVersion, so a new base file is uploaded
                                                // instead of a delta.
                                                if (_BlManager.IsUseXdeltaOnFile(fsiObject.FullName) == xdeltaManager.ErrorCodes.ErrSuccess)
                                                {
                                                    vSendXDeltaOPorogress(fsiObject.FullName);
                                                    oErrorCode = _BlManager.DoxDelta(fsiObject.FullName, out sDeltaOutputPath, VssVolumePath);
                                                }
                                                else
                                                {
                                                    oErrorCode = xdeltaManager.ErrorCodes.ErrStartNewVersion;
                                                }
                                                if (oErrorCode == xdeltaManager.ErrorCodes.ErrSuccess)
                                                {
                                                    // The delta's cache name is the hash of the delta
                                                    // output path followed by the original file's
                                                    // extension, while .zxd is recorded as the custom
                                                    // extension. For example, a source ending in .pst
                                                    // gets a cache file named by that hash plus .pst.
                                                    string sDeltaDeDupPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(sDeltaOutputPath)
                                                        + System.IO.Path.GetExtension(fsiObject.FullName));
                                                    // Calculate the Delta custom file information

                                                    var sFileInfo = new FileInfo(sDeltaOutputPath);
                                                    // Describes the delta as a non-source block-level
                                                    // piece costed by its own length.
                                                    var fiCompFileInfo = new CompressorFileInfo();
                                                    fiCompFileInfo.SourceFileInfo = sFileInfo;
                                                    fiCompFileInfo.sOriginalFilePath = fsiObject.FullName;
                                                    fiCompFileInfo.bIsBlockLevel = true;
                                                    fiCompFileInfo.bIsBlockSource = false;
                                                    fiCompFileInfo.sCustomExtension = ".zxd";
                                                    fiCompFileInfo.bUseThisFileCost = true;
                                                    fiCompFileInfo.nFileCost = sFileInfo.Length;

                                                    _ICompressorBackupPlugin.vProcessFile(fiCompFileInfo, sDeltaDeDupPath, true, out bErrorOccurred, _ColdStorageVal, false);

                                                    if (bErrorOccurred)
                                                    {
                                                        // Only the cache file is deleted when the delta
                                                        // upload fails. Leftovers in the xdelta working area
                                                        // are left in place in this branch.
                                                        File.Delete(sDeltaDeDupPath);
                                                    }
                                                }
                                                else if (oErrorCode == xdeltaManager.ErrorCodes.ErrFailFindBase ||
                                                    oErrorCode == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                {
                                                    // A missing base or the start of a new version means
                                                    // the whole file is written out as a new base and
                                                    // then uploaded as a block source.
                                                    sDeltaOutputPath = string.Empty;
                                                    string sDeDupPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiObject.FullName).ToString());
                                                    // The base path loses its extension before use. For
                                                    // example, a base path C:\b\f.ext becomes C:\b\f,
                                                    // placed in the same parent directory.
                                                    string BaseUploadPath = xdeltaManager.GetBaseFilePath(fsiObject.FullName);

                                                    BaseUploadPath = System.IO.Path.Combine(Directory.GetParent(BaseUploadPath).FullName,
                                                        System.IO.Path.GetFileNameWithoutExtension(BaseUploadPath));

                                                    _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);

                                                    // Requires more free space on the backup cache drive
                                                    // than the source file's length. For example, a 100
                                                    // MB file with exactly 100 MB free throws the
                                                    // exception below, and the file is reported as
                                                    // failed.
                                                    bool hasFreeSpace = true;
                                                    try
                                                    {
                                                        string cacheRootPath = System.IO.Path.GetPathRoot(oSettings._DalvoniaPaths.BackupCacheDirectory);
                                                        DriveInfo cacheDrive = new DriveInfo(cacheRootPath);
                                                        long fileSize = ((FileInfo)fsiObject).Length;
                                                        CoreStaticMembers.ologger.LogToFile("Root Directory: " + cacheRootPath);
                                                        CoreStaticMembers.ologger.LogToFile("File Size: " + fileSize.ToString());
                                                        CoreStaticMembers.ologger.LogToFile("Free Space on Disk: " + cacheDrive.AvailableFreeSpace);
                                                        if (cacheDrive.AvailableFreeSpace <= fileSize)
                                                        {
                                                            hasFreeSpace = false;
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        CoreStaticMembers.ologger.LogToFile("Failed to get free space for backup cache drive", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                                        CoreStaticMembers.ologger.LogToFile("Current cache folder: " + oSettings._DalvoniaPaths.BackupCacheDirectory, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                                        // If the drive query itself throws, bErrorOccurred
                                                        // is set but hasFreeSpace stays true, so processing
                                                        // continues to the compressor call, which assigns
                                                        // bErrorOccurred again through its out parameter.
                                                        bErrorOccurred = true;
                                                    }

                                                    if (!hasFreeSpace)
                                                    {
                                                        throw new Exception("Not enough free space available in cache drive to store base file");
                                                    }

                                                    // The first compressor pass writes the base from the
                                                    // snapshot path to BaseUploadPath and returns the
                                                    // output file. That output then goes through a
                                                    // second pass as a block source into the cache.
                                                    sDeltaOutputPath = _ICompressorBackupPlugin.vProcessFile(fsiObject.FullName, VssVolumePath, BaseUploadPath, false, out bErrorOccurred, _ColdStorageVal, true);


                                                    // The second pass runs only if the first succeeded
                                                    // and produced an output path.
                                                    if (!bErrorOccurred && !string.IsNullOrEmpty(sDeltaOutputPath))
                                                    {
                                                        var sFileInfo = new FileInfo(sDeltaOutputPath);
                                                        var fiCompFileInfo = new CompressorFileInfo();
                                                        fiCompFileInfo.SourceFileInfo = sFileInfo;
                                                        fiCompFileInfo.sOriginalFilePath = fsiObject.FullName;
                                                        fiCompFileInfo.bIsBlockLevel = true;
                                                        fiCompFileInfo.bIsBlockSource = true;
                                                        _ICompressorBackupPlugin.vProcessFile(fiCompFileInfo, sDeDupPath, true, out bErrorOccurred, _ColdStorageVal, false);
                                                    }
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        File.Delete(sDeDupPath);
                                                    }
                                                }
                                                else
                                                {
                                                    // Any other xdelta error code throws, so the file is
                                                    // logged and reported as failed through the catch
                                                    // below.
                                                    throw new Exception("Differential backup failed for file: " + fsiObject.FullName);
                                                }
                                                #endregion
                                            }
                                            // Block-level items are marked Processed here on
                                            // success. The common success path below marks them
                                            // again after the cache limit check.
                                            if (!bErrorOccurred)
                                            {
                                                oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                                            }
                                            #endregion
                                        }
                                        else
                                        {

                                            // Without block-level backup, the whole file is hashed
                                            // and processed by the hash generator plugin, with
                                            // content read from VssVolumePath.
                                            _IHashGeneratorPlugin.vProcessFile(fsiObject.FullName, VssVolumePath, string.Empty, false, out bErrorOccurred, _ColdStorageVal);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash from VSS path", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                        // Any exception in the VSS branch is reported to the
                                        // completion handler as FailedToCopyFile for this path.
                                        _IHashGeneratorPlugin_FileProcessingCompletedEvent(fsiObject.FullName, DalvoniaErrorCodes.FailedToCopyFile, true);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // The non-VSS branch mirrors the VSS branch but reads the
                                        // original file. It passes null as the volume path to
                                        // DoRsync and DoxDelta.
                                        if (bforceBL)
                                        {
                                            #region Not passing source directly to xdeltaManager.exe
                                            if (CoreStaticMembers.oVersioningManager != null)
                                            {
                                                // Same cached-record verification as in the VSS
                                                // branch, done under _coldStorageLock before any
                                                // delta is made.
                                                ulong ulTempHash = HashGenerator.sComputeHashForString(fsiObject.FullName);
                                                if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulTempHash))
                                                {
                                                    LanreNor.VersioningInfo tempVersioningInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulTempHash];
                                                    if (tempVersioningInfo != null)
                                                    {
                                                        lock (_coldStorageLock)
                                                        {
                                                            this.VerifyBlockLevelSingleFileStorage(tempVersioningInfo, _ColdStorageVal);
                                                        }
                                                    }
                                                }
                                            }

                                            BlockLevelManager.BlockLevelType useSignature = BlockLevelManager.GetBlockLevelType(fsiObject.FullName);
                                            if (useSignature == BlockLevelManager.BlockLevelType.Rsync)
                                            {
                                                vSendXDeltaOPorogress(fsiObject.FullName);
                                                ulong ulTempHash = HashGenerator.sComputeHashForString(fsiObject.FullName);
                                                // Same new-file test as in the VSS branch: no cached
                                                // record, or a record without the RSyncDelta flag
                                                // while a signature exists, means a new signature
                                                // and full upload.
                                                bool thisIsNewFile = true;
                                                if (CoreStaticMembers.oVersioningManager != null)
                                                {
                                                    thisIsNewFile = !CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulTempHash);
                                                    if (!thisIsNewFile)
                                                    {
                                                        var vf = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulTempHash];
                                                        if ((((int)vf.m_flags & (int)FileFlags.FlagsNumbers.RSyncDelta) != (int)FileFlags.FlagsNumbers.RSyncDelta)
                                                            && File.Exists(RSyncManager.GetSignatureFilePath(fsiObject.FullName)))
                                                        {
                                                            thisIsNewFile = true;
                                                        }
                                                    }
                                                }
                                                if (File.Exists(RSyncManager.GetSignatureFilePath(fsiObject.FullName)) && thisIsNewFile == false)
                                                {
                                                    // The delta's cache name is the path hash plus .zxd.
                                                    // Leftovers are cleared with the true flag before
                                                    // DoRsync runs without a snapshot path.
                                                    string uploadPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiObject.FullName).ToString());
                                                    uploadPath += ".zxd";
                                                    _rsManager.RemoveDeltaResidues(fsiObject.FullName, true);

                                                    string deltaFile = string.Empty;
                                                    RSyncManager.ErrorCodes erroCode = _rsManager.DoRsync(fsiObject.FullName, out deltaFile, null);
                                                    // Only a Success result with an existing delta file
                                                    // is accepted. Anything else cleans up and throws,
                                                    // and the file is reported as failed.
                                                    if (erroCode != RSyncManager.ErrorCodes.Success || string.IsNullOrEmpty(deltaFile) || !File.Exists(deltaFile))
                                                    {
                                                        _rsManager.RemoveDeltaResidues(fsiObject.FullName, true);
                                                        throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", fsiObject.FullName, erroCode.ToString()));
                                                    }
                                                    FileInfo fiDelta = new FileInfo(deltaFile);

                                                    CompressorFileInfo fiDeltaInfo = new CompressorFileInfo();
                                                    fiDeltaInfo.SourceFileInfo = fiDelta;
                                                    fiDeltaInfo.sOriginalFilePath = fsiObject.FullName;
                                                    fiDeltaInfo.bIsBlockLevel = true;
                                                    fiDeltaInfo.bIsBlockLevelRSync = true;
                                                    fiDeltaInfo.bIsBlockSource = false;
                                                    fiDeltaInfo.bUseThisFileCost = true;
                                                    fiDeltaInfo.nFileCost = fiDelta.Length;

                                                    // On a compressor error, block-level leftovers are
                                                    // removed and the partial .zxd cache file is
                                                    // deleted.
                                                    _ICompressorBackupPlugin.vProcessFile(fiDeltaInfo, uploadPath, true, out bErrorOccurred, _ColdStorageVal, false);
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        File.Delete(uploadPath);
                                                    }
                                                }
                                                else
                                                {
                                                    //We need to generate signature and upload to server
                                                    String sDeDupPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiObject.FullName).ToString());
                                                    _rsManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                    string signaturePath = string.Empty;


                                                    // Signature creation without a snapshot path must
                                                    // return SuccessSignatureCreated with an existing
                                                    // file, or the code cleans up and throws.
                                                    RSyncManager.ErrorCodes errorCode = _rsManager.DoRsync(fsiObject.FullName, out signaturePath, null);
                                                    if (errorCode != RSyncManager.ErrorCodes.SuccessSignatureCreated || string.IsNullOrEmpty(signaturePath) || !File.Exists(signaturePath))
                                                    {
                                                        _rsManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", fsiObject.FullName, errorCode.ToString()));
                                                    }
                                                    FileInfo fiSource = new FileInfo(fsiObject.FullName);

                                                    // The original file is sent as an rsync block source
                                                    // with no separate cost and no volume source.
                                                    CompressorFileInfo fiSourceInfo = new CompressorFileInfo();
                                                    fiSourceInfo.SourceFileInfo = fiSource;
                                                    fiSourceInfo.sOriginalFilePath = fsiObject.FullName;
                                                    fiSourceInfo.bIsBlockLevel = true;
                                                    fiSourceInfo.bIsBlockLevelRSync = true;
                                                    fiSourceInfo.bIsBlockSource = true;
                                                    fiSourceInfo.bUseThisFileCost = false;

                                                    // On a compressor error, leftovers for the path are
                                                    // removed and the cache file named after the path
                                                    // hash is deleted.
                                                    _ICompressorBackupPlugin.vProcessFile(fiSourceInfo, sDeDupPath, true, out bErrorOccurred, _ColdStorageVal, false);
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        File.Delete(sDeDupPath);
                                                    }
                                                }
                                            }

                                            else
                                            {
                                                string sDeltaOutputPath = string.Empty;
                                                #region Add changeMarker if newVersion started
                                                // Unlike the VSS branch, xdelta is attempted here
                                                // without the IsUseXdeltaOnFile check. A missing
                                                // base comes back as ErrFailFindBase and leads to
                                                // the base-upload branch below.
                                                vSendXDeltaOPorogress(fsiObject.FullName);
                                                xdeltaManager.ErrorCodes oErrorCode = _BlManager.DoxDelta(fsiObject.FullName, out sDeltaOutputPath, null);
                                                if (oErrorCode == xdeltaManager.ErrorCodes.ErrSuccess)
                                                {
                                                    // The delta cache name is the hash of the delta
                                                    // output path plus the source file's extension, with
                                                    // .zxd kept as the custom extension.
                                                    string sDeltaDeDupPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(sDeltaOutputPath)
                                                        + System.IO.Path.GetExtension(fsiObject.FullName));
                                                    // Calculate the Delta custom file information
                                                    var sFileInfo = new FileInfo(sDeltaOutputPath);
                                                    var fiCompFileInfo = new CompressorFileInfo();
                                                    fiCompFileInfo.SourceFileInfo = sFileInfo;
                                                    fiCompFileInfo.sOriginalFilePath = fsiObject.FullName;
                                                    fiCompFileInfo.bIsBlockLevel = true;
                                                    fiCompFileInfo.bIsBlockSource = false;
                                                    fiCompFileInfo.sCustomExtension = ".zxd";
                                                    fiCompFileInfo.bUseThisFileCost = true;
                                                    fiCompFileInfo.nFileCost = sFileInfo.Length;

                                                    _ICompressorBackupPlugin.vProcessFile(fiCompFileInfo, sDeltaDeDupPath, true, out bErrorOccurred, _ColdStorageVal, false);

                                                    // A failed delta upload clears leftovers with the
                                                    // true flag and deletes the cache copy.
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, true);
                                                        File.Delete(sDeltaDeDupPath);
                                                    }
                                                }
                                                else if (oErrorCode == xdeltaManager.ErrorCodes.ErrFailFindBase ||
                                                    oErrorCode == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                {
                                                    sDeltaOutputPath = string.Empty;
                                                    // Here the base's cache name is the path hash
                                                    // followed by the source file's extension.
                                                    string sDeDupPath = System.IO.Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiObject.FullName)
                                                        + System.IO.Path.GetExtension(fsiObject.FullName));
                                                    string BaseUploadPath = xdeltaManager.GetBaseFilePath(fsiObject.FullName);

                                                    // Strips the extension from the base path while
                                                    // keeping its parent directory.
                                                    BaseUploadPath = System.IO.Path.Combine(Directory.GetParent(BaseUploadPath).FullName, System.IO.Path.GetFileNameWithoutExtension(BaseUploadPath));

                                                    _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);

                                                    // The CES setting selects the compressor overload.
                                                    // Without CES the FileSystemInfo overload is used.
                                                    // With CES the path overload is used, with the
                                                    // original path given as both source and volume
                                                    // path.
                                                    bool isCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                                                    if (!isCESEnabled)
                                                    {
                                                        sDeltaOutputPath = _ICompressorBackupPlugin.vProcessFile(fsiObject, BaseUploadPath, false, out bErrorOccurred, _ColdStorageVal, true);
                                                    }
                                                    else
                                                    {
                                                        sDeltaOutputPath = _ICompressorBackupPlugin.vProcessFile(fsiObject.FullName, fsiObject.FullName, BaseUploadPath, false, out bErrorOccurred, _ColdStorageVal, true);
                                                    }


                                                    // As in the VSS branch, the base output goes through
                                                    // a second compressor pass as a block source only
                                                    // when the first pass succeeded.
                                                    if (!bErrorOccurred && !string.IsNullOrEmpty(sDeltaOutputPath))
                                                    {
                                                        var sFileInfo = new FileInfo(sDeltaOutputPath);
                                                        var fiCompFileInfo = new CompressorFileInfo();
                                                        fiCompFileInfo.SourceFileInfo = sFileInfo;
                                                        fiCompFileInfo.sOriginalFilePath = fsiObject.FullName;
                                                        fiCompFileInfo.bIsBlockLevel = true;
                                                        fiCompFileInfo.bIsBlockSource = true;
                                                        _ICompressorBackupPlugin.vProcessFile(fiCompFileInfo, sDeDupPath, true, out bErrorOccurred, _ColdStorageVal, false);
                                                    }
                                                    if (bErrorOccurred)
                                                    {
                                                        _BlManager.RemoveDeltaResidues(fsiObject.FullName, false);
                                                        File.Delete(sDeDupPath);
                                                    }
                                                }
                                                else
                                                {
                                                    // Any other xdelta result is treated as a failure of
                                                    // the whole file.
                                                    throw new Exception("Differential backup failed for file: " + fsiObject.FullName);
                                                }
                                                #endregion
                                            }
                                            if (!bErrorOccurred)
                                            {
                                                oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                                            }
                                            #endregion
                                        }
                                        else
                                        {
                                            // Whole-file processing without VSS hands the
                                            // FileSystemInfo to the hash generator plugin, with no
                                            // extra path.
                                            _IHashGeneratorPlugin.vProcessFile(fsiObject, string.Empty, false, out bErrorOccurred, _ColdStorageVal);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                                        // An exception in the non-VSS branch is reported to the
                                        // completion handler as FailedToCopyFile, just as in the
                                        // VSS branch.
                                        _IHashGeneratorPlugin_FileProcessingCompletedEvent(fsiObject.FullName, DalvoniaErrorCodes.FailedToCopyFile, true);
                                    }
                                }

                                // On success the file is counted, and the worker then takes
                                // oDeDupTempLimitSemaphore. This blocks until the semaphore has a
                                // free slot.
                                if (!bErrorOccurred)
                                {
                                    nConsumedFilesCount++;

                                    oDeDupTempLimitSemaphore.WaitOne();
                                    // If the backup cache limit is reached, the worker blocks on
                                    // eventCahcelimitReached until another thread sets it, as the
                                    // log text says the uploader empties the cache.
                                    if (bBackupCachelimitReached(true))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        eventCahcelimitReached.WaitOne();
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue Backup", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                    }

                                    // The item is marked Processed only after the throttling
                                    // waits, so an item counted above is not marked until the
                                    // worker may continue.
                                    oBackupItem.enumFileStatus = BackupItemStatus.Processed;
                                }

                                // While paused, a failed item undoes the index increment made at
                                // the start. iPointer is then back to its earlier value, and GetAt
                                // re-reads the same entry. For example, an index moved from 5 to 6
                                // returns to 5.
                                if (bBackupManagerPaused && bErrorOccurred)
                                {
                                    iPointer--;
                                }
                            }
                            else
                            {
                                // No item was returned, so the worker counts the pending GSxml
                                // files in the backup cache folder and in the dedup temp folder.
                                // The dedup temp folder is checked for both the .GSxml and ._GSxml
                                // patterns.
                                int nCachCount = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.GSxml").Length;
                                int nDeDupCount = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.GSxml").Length;
                                int nDeDupCount_gsml = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*._GSxml").Length;

                                // The run may end only if all three counts are zero, the list
                                // limit is not reached, and either the list is empty, skipped
                                // files are recorded, or the last item was skipped while entries
                                // remain. For example, three remaining entries that are all
                                // unwatched files finish the run.
                                if (nCachCount == 0 && nDeDupCount == 0 && nDeDupCount_gsml == 0 &&
                                    ((this.m_backupList.GetCount() == 0 || DicSkippedFiles.Count > 0 || (isSkippedLast && this.m_backupList.GetCount() != 0)) && m_backupList.bBackupListLimitReached == false))
                                {
                                    // If the populator is still scanning, the UI is put back to
                                    // list creation and the worker sleeps one second. It then
                                    // breaks to the outer loop and fetches again.
                                    if (!bPopulationFinished)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes but still scanninng  ... bPopulationFinished  :" + bPopulationFinished, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        bProcessingStarted = false;
                                        vSendGenericUIProgress(BackupProgressState.CreatingList);
                                        System.Threading.Thread.Sleep(1000);
                                        break;
                                    }
                                    else
                                    {
                                        //all files processed not more files found
                                        bBackupManagerFinished = true;
                                        bProcessingStarted = false;
                                        bRunBackupNow = false;
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run ", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nCachCount  :" + nCachCount, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount :" + nDeDupCount, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount_gsml :" + nDeDupCount_gsml, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , BackupListCount  :" + m_backupList.GetCount(), JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , DicSkippedFiles.Count " + DicSkippedFiles.Count, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , bPopulationFinished " + bPopulationFinished, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , m_backupList.bBackupListLimitReached " + m_backupList.bBackupListLimitReached, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);

                                        // Hybrid transactions are committed and the backup list is
                                        // saved to disk before the next time is computed and the
                                        // thread parks.
                                        this.CheckCommitHybridTransactions();


                                        if (m_backupList != null)
                                        {
                                            m_backupList.DumpToDisk();
                                        }

                                        // The finish time is recorded first because, in interval
                                        // mode, the next run is measured from it.
                                        dtiBackupFinishTime = DateTime.Now; // Locks backup finish time for biginterval scheduling
                                        // In interval mode the next run is the finish time plus
                                        // dSettingsInterval milliseconds. For example, a finish at
                                        // 10:00 with 3,600,000 ms gives 11:00. The later check
                                        // applies only when the clock is already past that value.
                                        if (oSettings._Configurations.EnableBackupInterval) // check if biginterval is true .. then ignore interval set in UI and set Next Backup interval automatically
                                        {
                                            //// Gets Next backup time and oF interface //dSettingsInterval is Settings interval in milliseconds
                                            dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);                                        

                                            if (System.DateTime.Now > dtiNextBackupTime)
                                            {
                                                dtiNextBackupTime = System.DateTime.Now.AddMilliseconds(dSettingsInterval);
                                            }
                                        }
                                        else
                                        {
                                            //// Gets Next backup time and of windows scheduler
                                            dtiNextBackupTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                        }

                                        // The VSS work for this run is aborted before the snapshot
                                        // is disposed under the lock.
                                        AbortVSS();

                                        lock (VssInstanceLock)
                                        {
                                            // The snapshot is disposed and the handler detached
                                            // before the manager reference is replaced with
                                            // whatever GetInstance returns. The logger and handler
                                            // are then attached to that instance.
                                            if (_VSSManager != null)
                                            {
                                                _VSSManager.DisposeSnapshot();
                                                _VSSManager.CreatingVssSnapshtEvent -= new VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                                _VSSManager = null;
                                                _VSSManager = VSSSnapshotManager.GetInstance();
                                                _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                _VSSManager.CreatingVssSnapshtEvent += new VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                            }
                                        }

                                        // Saves the last backup date, then clears scanning and
                                        // flags the manager as waiting so other threads can see it
                                        // is idle.
                                        vSaveLastBackupDate();

                                        bScanningStarted = false;
                                        bBackupManagerWaiting = true;

                                        // The icon overlay state is saved to disk only when an
                                        // overlay handler exists.
                                        if (CoreStaticMembers.oIconOverlayhandler != null)
                                        {
                                            CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
                                        }

                                        vSendGenericUIProgress(BackupProgressState.Initilaized);
                                        // Files skipped in this run are moved back into the main
                                        // backup list, so the next run tries them again.
                                        vAddSkippedFilesToMainBackupList();
                                        // Polls eventRunBackupNow once per second and stops speed
                                        // calculation on every tick, so the worker stays idle
                                        // until a new run is requested.
                                        while (eventRunBackupNow.WaitOne(1000) == false)
                                        {
                                            AbortSpeedCalculation();
                                            continue; ////Continue till not signaled
                                        }
                                        // A new run was requested. The UI is put back to list
                                        // creation and the waiting flag is cleared before the
                                        // break below.
                                        vSendGenericUIProgress(BackupProgressState.CreatingList);
                                        bBackupManagerWaiting = false;
                                    }
                                }
                                // Reached both after a finished run has been woken and when
                                // pending GSxml files or list state stop completion. The outer
                                // loop then dumps, commits, sleeps and fetches again.
                                break; // breaking there because entries did not increased and need to wait for new entries from listener
                            }
                        }

                        catch (Exception ex)
                        {
                            // Any failure while handling one item is logged with the full
                            // exception, and the loop goes on to the next item.
                            CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception :: ", ex);
                            if (fsiObject != null && m_backupList != null)
                            {
                                // The failing file is taken out of the backup list. It is recorded
                                // in DicSkippedFiles under its lower-cased full path as a
                                // NotProcessed item with the FailedCopy reason, replacing any
                                // earlier entry for that path.
                                m_backupList.RemoveEntry(fsiObject);
                                BackupItem fsiIncompleteItem = new BackupItem(new FileInfo(fsiObject.FullName), BackupItemStatus.NotProcessed);
                                DicSkippedFiles[fsiObject.FullName.ToLower()] = new SkippedItems(fsiIncompleteItem, PendingReason.FailedCopy);
                            }

                            // An exception with no current file cannot be tied to an entry, so the
                            // inner loop ends and the outer loop's dump, commit and sleep run.
                            if (fsiObject == null)
                            {
                                break;
                            }
                        }
                        // Aborting ends the inner loop after the current item, and the outer while
                        // condition then ends the outer loop.
                        if (bBackupManagerAborted)
                        {
                            break;
                        }
                    }

                    // After every inner pass, the list state is written to disk and hybrid
                    // transactions are committed before the one-second pause.
                    if (m_backupList != null)
                    {
                        m_backupList.DumpToDisk();
                    }

                    this.CheckCommitHybridTransactions();

                    System.Threading.Thread.Sleep(1000);
                }

                // When the loops end because of an abort, hybrid transactions are committed once
                // more before cleanup.
                if (bBackupManagerAborted == true)
                {
                    this.CheckCommitHybridTransactions();
                }
            }
            catch (System.Exception ex)
            {
                // An unhandled failure of the whole loop is logged, and
                // BackupManagerErrorOcurredEvent is raised with the PipeBufferCorruption code and
                // the exception message.
                CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup Exception :: " + ex.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.BackupFile);
                BackupManagerErrorOcurredEvent.Invoke(DalvoniaErrorCodes.PipeBufferCorruption, ex.Message);
            }

            CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup END :: " , JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Message);

            // Cleanup runs after a normal exit, an abort or a caught failure. It stops speed
            // calculation, aborts VSS work and disposes the snapshot under VssInstanceLock, but
            // keeps the manager instance.
            AbortSpeedCalculation();
            AbortVSS();
            lock (VssInstanceLock)
            {
                if (_VSSManager != null)
                {
                    _VSSManager.DisposeSnapshot();
                }
            }
        }
    }
}
