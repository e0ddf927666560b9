/*
 * Restores downloaded files from the local cache on two threads that the worker constructor
 * starts, one draining the worker's copy queue and one its delta queue. The copy thread picks each
 * item's ID and destination and calls CopyFile, which unzips (with the password when encrypted) or
 * copies bytes; ranged items first pass through CopyChunk, which fills a cache reassembly file
 * chunk by chunk until it holds the compressed size. The delta thread patches a base file with a
 * changed file into the restore location. Results and progress go out through the four events,
 * raised on these threads, and both loops end once the worker reports abort.
 */
using System;
using LanreNor;
using System.Threading;
using System.IO;
using System.Globalization;
using Ionic.Zip;
using Ionic.Crc;
using Dalvonia.CommonTypes;
using Dalvonia.xDeltaManager;
using Dalvonia.DeltaManagers;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    internal partial class RestoreCopyManager
    {
        /// <summary>
        /// Suffix shared by two temporary names: the reassembly file in the chunk's cache folder,
        /// named after the decimal FileId, and the destination path while a ranged file is being
        /// finished. CopyChunk creates both names and the copy thread's cleanup rebuilds them the
        /// same way, so all of these must use this one constant.
        /// </summary>
        const string _sTempExtension = ".zlztmp";

        /// <summary>
        /// Serializes the exists-then-create check in InsureDirectoryExistence; assigned in the
        /// worker constructor before either thread starts.
        /// </summary>
        object _FolderCreationLock;

        /// <summary>
        /// TransferredSize counts bytes written so far; for ranged files both the chunk copy and
        /// the final unzip report half their bytes, while the final plain copy reports full bytes.
        /// </summary>
        public delegate void CopyProgressDelegate(ulong fileId, ulong totalSize, ulong TransferredSize);
        /// <summary>
        /// fileId is the hash of the item's FilePath, hashed a second time for block files that are
        /// not block sources; when bSuccess is false the reason is in err.
        /// </summary>
        public delegate void CopyCompleteDelegate(ulong fileId, bool bSuccess, RestoreErrors err);
        /// <summary>
        /// offsetID is the chunk's RangeOffsetId, raised once per CopyFile call for a ranged item
        /// as soon as CopyChunk returns, before CopyFile decides whether the file is complete.
        /// </summary>
        public delegate void CopyChunkCompleteDelegate(ulong offsetID, bool bSuccess, RestoreErrors err);
        /// <summary>
        /// SourcefileId is the hash of the block source item's FilePath, the same ID the copy
        /// thread used when it placed that source in the delta repository.
        /// </summary>
        public delegate void XDeltaCompleteDelegate(ulong SourcefileId, bool bSuccess, RestoreErrors error);

        /// <summary>
        /// All four are invoked directly from the feeder threads, so handlers run on those threads
        /// and each event needs a subscriber before items reach the queues.
        /// </summary>
        public event CopyProgressDelegate eventCopyProgress;
        public event CopyCompleteDelegate eventCopyComplete;
        public event CopyChunkCompleteDelegate eventCopyChunkComplete;
        public event XDeltaCompleteDelegate eventXDeltaComplete;

        /// <summary>
        /// Supplies the copy and delta queues, the abort state and handle, the encryption password,
        /// the cache folder option and the restore list that renamed or ranged items are written
        /// back to.
        /// </summary>
        RestoreWorkers _restoreWorker;

        Thread _threadCopyFeeder;

        Thread _threadDeltaFeeder;

        /// <summary>
        /// One MiB, used both as the FileStream buffer size and as the size of each block read and
        /// written in the copy loops.
        /// </summary>
        int _nCopyBufferSize = 1048576;

        /// <summary>
        /// Set while the copy thread holds an item and cleared only when it finds the queue empty
        /// or exits; the delta flag below works the same way.
        /// </summary>
        bool _bIsCopyProcessingFile;

        bool _bIsXDeltaProcessingFile;

        /// <summary>
        /// Because the flags are cleared only on the next empty-queue check, this stays true from
        /// the start of an item until its thread polls again after finishing it.
        /// </summary>
        public bool IsProcessingFile { get { return (_bIsCopyProcessingFile || _bIsXDeltaProcessingFile); } }

        /// <summary>
        /// Creates the parent folder of FilePath when it is missing, inside the lock so the check
        /// and the create run as one step for callers of this method. A null directory name, as for
        /// a root path, is skipped. Any failure is logged and swallowed, and the caller then fails
        /// when it opens the destination file.
        /// </summary>
        private void InsureDirectoryExistence(string FilePath)
        {
            string DestinationFilePath;
            lock (_FolderCreationLock)
            {
                DestinationFilePath = Path.GetDirectoryName(FilePath);
                try
                {
                    if (Directory.Exists(DestinationFilePath) == false && DestinationFilePath != null)
                    {
                        Directory.CreateDirectory(DestinationFilePath);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to Create Folder: " + DestinationFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                }
            }
        }

        /// <summary>
        /// Rejects a null worker, then creates the lock and starts both feeder threads at once, so
        /// the worker must be ready to answer queue and abort calls before it is passed in. The
        /// threads are foreground threads, the .NET default, and keep the process alive until the
        /// worker aborts or WaitForCopyToFinish ends them.
        /// </summary>
        public RestoreCopyManager(RestoreWorkers worker)
        {
            if (worker == null)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid restore worker object set in copy manager");
                throw new Exception("Invalid restore worker set");
            }
            _restoreWorker = worker;
            // Created before the threads start, since the copy thread may reach
            // InsureDirectoryExistence on its first item.
            _FolderCreationLock = new object();
            _threadCopyFeeder = new Thread(new ThreadStart(CopyFeederThread));
            _threadCopyFeeder.Start();
            _threadDeltaFeeder = new Thread(new ThreadStart(DeltaFeederThread));
            _threadDeltaFeeder.Start();
        }

        /// <summary>
        /// Builds an instance with no worker, lock or threads; no queue is polled by it.
        /// </summary>
        public RestoreCopyManager()
        {
        }

        /// <summary>
        /// Does not wait for the queues to drain: each live thread is aborted, which raises
        /// ThreadAbortException inside it wherever it is, and Join then blocks until that thread
        /// has ended.
        /// </summary>
        public void WaitForCopyToFinish()
        {
            if (_threadCopyFeeder != null && _threadCopyFeeder.IsAlive)
            {
                _threadCopyFeeder.Abort();
                _threadCopyFeeder.Join();
            }
            if (_threadDeltaFeeder != null && _threadDeltaFeeder.IsAlive)
            {
                _threadDeltaFeeder.Abort();
                _threadDeltaFeeder.Join();
            }
        }

        private void CopyFeederThread()
        {
            // new CultureInfo(String.Empty) is the invariant culture, so numbers and dates
            // formatted on this thread, in cache names and log lines, use invariant formatting
            // rather than the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            do
            {
                // With nothing queued the thread clears its busy flag, sleeps 100 ms and checks
                // for abort; with items queued, abort is only checked after each item by the loop
                // condition.
                if (_restoreWorker.GetCopyQueueCount() == 0 )
                {
                    this._bIsCopyProcessingFile = false;
                    Thread.Sleep(100);
                    if(_restoreWorker.IsWorkerAborted())
                        break;
                    continue;
                }

                _bIsCopyProcessingFile = true;

                RestoreWorkers.CopyItem copyInformation = _restoreWorker.GetRestoreItemFromCopyQueue();
                // An item without a RestoreItem is logged and dropped; continue in a do-while
                // jumps to the abort check in the loop condition, so no event is raised for it.
                if (copyInformation.RestoreItem == null)
                {
                    CoreStaticMembers.ologger.LogError("File info is corrupted...");
                    continue;
                }

                RestoreFileInfoItem fileItem = copyInformation.RestoreItem;
                bool bSuccess = false;
                // CopyFile assigns this on every return path, so the initial value is never
                // reported for an item that reaches CopyFile.
                RestoreErrors error = RestoreErrors.ERR_FAILEDWRITETOFILE;
                // Starts as the restore location and is replaced by the delta repository for block
                // items or by a free numbered name; the finally block deletes whatever file is at
                // this path if the item fails.
                string finalDestination = fileItem.RestoreLocation;
                try
                {
                    // Item ID is the hash of FilePath. Block items that are not block sources are
                    // hashed again on the ID's decimal text, so a changed block and its source get
                    // different IDs. Both kinds are written to TempDeltaRepository, where the
                    // delta thread later reads them, instead of to the restore location.
                    ulong fileSrcID = HashGenerator.uComputeHashForString(fileItem.FilePath);
                    if (fileItem.IsBlockFile || fileItem.IsBlockSource)
                    {
                        if (fileItem.IsBlockSource == false)
                        {
                            fileSrcID = HashGenerator.uComputeHashForString(fileSrcID.ToString());
                        }
                        finalDestination = fileItem.TempDeltaRepository;
                    }
                    else if (fileItem.UseLongPathAsDest == true)
                    {
                        // When the restore location is taken, the candidates name(0).ext,
                        // name(1).ext and so on are tried until one does not exist, each built
                        // from the original RestoreLocation. For example, with C:\R\a.txt and
                        // C:\R\a(0).txt present the file goes to C:\R\a(1).txt. A candidate of
                        // MAX_PATH characters or more ends the item.
                        bool bFileItemChanged = false;
                        int fileCounter = 0;
                        string TempLocation = fileItem.RestoreLocation;
                        while (File.Exists(TempLocation) == true)
                        {
                            string fileName = Path.GetFileNameWithoutExtension(fileItem.RestoreLocation);
                            string extension = Path.GetExtension(fileItem.RestoreLocation);
                            string directory = Path.GetDirectoryName(fileItem.RestoreLocation);
                            TempLocation = PathHelper.AddBS(directory) + fileName + "(" + fileCounter + ")" + extension;

                            if (TempLocation.Length >= CoreStaticMembers.MAX_PATH) // if its bigger or equal then max
                            {
                                CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + TempLocation, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Ex);
                                // The failure event is raised here because the continue below
                                // skips the normal completion event; setting finalDestination to
                                // null also makes the finally block's File.Exists test false, so
                                // nothing is deleted.
                                eventCopyComplete(fileSrcID, false, RestoreErrors.ERR_FILEPATHLONGERTHENMAX);
                                finalDestination = null;
                                break;
                            }

                            ++fileCounter;
                            bFileItemChanged = true;
                        }
                        // continue inside try still runs the finally block before the loop
                        // condition.
                        if (finalDestination == null)
                            continue;
                        // update the name in the restorable list
                        if (bFileItemChanged == true && string.IsNullOrEmpty(TempLocation) == false)
                        {
                            // Writing the new name back keeps the restore list and later steps
                            // pointing at the file actually written; the ID is recomputed from
                            // FilePath and equals the first hash.
                            fileItem.RestoreLocation = TempLocation;
                            finalDestination = TempLocation;
                            ulong id = HashGenerator.uComputeHashForString(fileItem.FilePath);
                            // dont mark the files as changed for scheduled restore
                            _restoreWorker.AddOrUpdateItemInRestoreList(id, fileItem, true);
                        }
                    }

                    // Ranged items read from the downloaded chunk and carry its range, offset ID
                    // and the FillSize stored on the item, so CopyChunk continues from the byte
                    // total of earlier chunks. Other items read the whole cached download and
                    // leave the range fields at zero.
                    CopyFileInfo fileInfo = new CopyFileInfo()
                    {
                        FileSource = (copyInformation.IsRanged == true) ? copyInformation.ChunkLocation : fileItem.TempCacheLocation,
                        FileDestination = finalDestination,
                        IsCompressed = fileItem.IsFileCompressed,
                        IsEncrypted = fileItem.IsFileEncrypted,
                        TotalSize = fileItem.FileSizeFlat,
                        CompressedSize = fileItem.FileSizeCompressed,
                        FileId = fileSrcID,
                        StartRange = (ulong)((copyInformation.IsRanged == true) ? copyInformation.RangeStart : 0),
                        EndRange = (ulong)((copyInformation.IsRanged == true) ? copyInformation.RangeEnd : 0),
                        IsRangedFile = copyInformation.IsRanged,
                        OffsetID = (ulong)((copyInformation.IsRanged == true) ? copyInformation.RangeOffsetId : 0),
                        FillSize = (ulong)((copyInformation.IsRanged == true) ? fileItem.FillSize : 0)
                    };

                    // Whole-file downloads of uncompressed items must match either the flat or the
                    // compressed size. With flat 1000 and compressed 600, a 600-byte or 1000-byte
                    // download passes, while an 800-byte one raises ERR_FILESIZEMISMATCH and
                    // throws to the outer catch, which only logs. Compressed items skip the check,
                    // and a missing cache file makes FileInfo.Length throw into the same catch.
                    if (copyInformation.IsRanged == false)
                    {
                        FileInfo tempFile = new FileInfo(fileInfo.FileSource);
                        if (fileItem.IsFileCompressed == false && fileItem.FileSizeFlat != (ulong)tempFile.Length
                            && fileItem.FileSizeCompressed != (ulong)tempFile.Length)
                        {
                                CoreStaticMembers.ologger.LogError("Expected File Size (Flat): " + fileItem.FileSizeFlat);
                                CoreStaticMembers.ologger.LogError("Expected File Size (Compressed): " + fileItem.FileSizeCompressed);
                                CoreStaticMembers.ologger.LogError("Downloaded File Size: " + tempFile.Length);
                                eventCopyComplete(fileInfo.FileId, false, RestoreErrors.ERR_FILESIZEMISMATCH);
                                throw new Exception("Downloaded file differs in size from original");
                        }
                    }
                    if (fileInfo.IsEncrypted == true)
                    {
                        // The worker's password is copied only for encrypted items; CopyFile uses
                        // it only in the compressed branch, as the zip stream's password.
                        fileInfo.EncryptionPassword = _restoreWorker.EncryptionPassword;

                    }
                    // Additional meta data of the destination file
                    fileInfo.FileAttributes = fileItem.FileAttributes;
                    fileInfo.ModificationDate = fileItem.ModDate;

                    // fileInfo goes to CopyFile by ref: for ranged items CopyChunk adds the
                    // chunk's bytes to FillSize, and on the last chunk CopyFile points FileSource
                    // at the reassembly file. The steps below read those updated values.
                    CoreStaticMembers.ologger.LogToFile(string.Format("File will be copied from: {0} to {1}", fileInfo.FileSource, fileInfo.FileDestination));
                    // proceed with the copy/extraction/decryption
                    bSuccess  = CopyFile(ref fileInfo, ref error);

                    // something happend during copying range file or one of its sections
                    if (bSuccess == false && fileItem.IsRangedFile == true)
                    {
                        // On a failed ranged copy the chunk, the reassembly file (named as
                        // CopyChunk names it: chunk folder, decimal ID, _sTempExtension) and the
                        // destination temp file are deleted, and a failure is reported with the
                        // server error code.
                        try
                        {
                            CoreStaticMembers.ologger.LogError("Failed to copy ranged file or one of its chunks: " + fileItem.FilePath);
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyInformation.ChunkLocation);
                            File.Delete(copyInformation.ChunkLocation);
                            string parentFolder = Path.GetDirectoryName(copyInformation.ChunkLocation);

                            if (string.IsNullOrEmpty(parentFolder) == false)
                            {
                                parentFolder = Path.Combine(parentFolder, fileSrcID.ToString());
                                parentFolder += RestoreCopyManager._sTempExtension;
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + parentFolder);
                                File.Delete(parentFolder);
                            }
                            if (string.IsNullOrEmpty(fileInfo.FileDestination) == false)
                            {
                                string fullPath = fileInfo.FileDestination + RestoreCopyManager._sTempExtension;
                                CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + fullPath);
                                File.Delete(fullPath);
                            }
                            eventCopyComplete(fileSrcID, false, RestoreErrors.ERR_ZOOLZSERVERERROR);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed delete Chunk or filldestination");
                            CoreStaticMembers.ologger.LogException("Chunk location: " + (copyInformation.ChunkLocation == null ? "" : copyInformation.ChunkLocation));
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }
                    // After a successful chunk the new byte total is stored on the item and
                    // committed at once. IsRangeFileCompleted then decides. Below CompressedSize,
                    // the chunk file is deleted and continue skips metadata, cleanup and the
                    // completion event. At CompressedSize, the cache files are removed and the
                    // item goes on like a whole file.
                    if (bSuccess == true && fileItem.IsRangedFile == true)
                    {
                        CoreStaticMembers.ologger.LogToFile("Copy Range Success");
                        CoreStaticMembers.ologger.LogToFile("Old Filled Size= " + fileItem.FillSize.ToString());
                        fileItem.FillSize = fileInfo.FillSize;
                        CoreStaticMembers.ologger.LogToFile("New Filled Size= " + fileItem.FillSize.ToString());
                        CoreStaticMembers.ologger.LogToFile(string.Format("Ranged File: {0}, FillSize: {1} bytes", fileItem.FilePath, fileItem.FillSize));
                        // over write the old range information item with the new filled size 
                        _restoreWorker.AddOrUpdateItemInRestoreList(fileSrcID, fileItem, true);
                        // set the item directly in the db, so we can get the refreshed filled size when
                        // another chunk completes
                        _restoreWorker.ForceCommitAllPendingTransactions(true);

                        // make sure we did not restore the file already
                        if (IsRangeFileCompleted(fileInfo) == false)
                        {
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("Range File: {0} did not complete restore, waiting for more chunks from server", fileItem.FilePath));
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyInformation.ChunkLocation);
                                File.Delete(copyInformation.ChunkLocation);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (copyInformation.ChunkLocation == null ? "" : copyInformation.ChunkLocation), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                            }
                            // Skipping the rest leaves bSuccess true, so the finally block keeps
                            // the destination; the item waits for its remaining chunks.
                            continue;
                        }
                        else
                        {
                            // this marks the end of the marathon restore process. IsRangeFileCompleted means that all
                            // the chunks of this file has been downloaded (not necessarily copied!). chunk is a range
                            // of bytes from the complete file.
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("All Chunks for file: {0} were downloaded, time to restore it to its final destination", fileItem.FilePath));
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyInformation.ChunkLocation);
                                File.Delete(copyInformation.ChunkLocation);
                                string parentFolder = Path.GetDirectoryName(copyInformation.ChunkLocation);

                                if (string.IsNullOrEmpty(parentFolder) == false)
                                {
                                    parentFolder = Path.Combine(parentFolder, fileSrcID.ToString());
                                    parentFolder += RestoreCopyManager._sTempExtension;
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + parentFolder);
                                    File.Delete(parentFolder);
                                }
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                            }
                        }
                    }
                    // we set the time/date stamps only afterwards,
                    // because when the file was copied, we did that with copyfile, which touched
                    // the destination file.. so we over write it now, with the attributes restored
                    // from the server
                    // change the modification date of the file *only* (do not change creation date)
                    if (bSuccess == true && fileItem.IsBlockFile == false && fileItem.IsBlockSource == false)
                    {
                        // Applied only to files at their restore location, since block items sit
                        // in the delta repository and the delta thread sets metadata on its merged
                        // output. Each step gets up to five attempts, with a one-second sleep
                        // after each of the first four failures, so at most four seconds are spent
                        // waiting. A final failure is logged and does not change bSuccess.
                        int dateTimeRetries = 0;
                        bool dateTimeSet = false;
                        do
                        {
                            try
                            {
                                File.SetLastWriteTimeUtc(fileInfo.FileDestination, fileInfo.ModificationDate);
                                dateTimeSet = true;
                            }
                            catch (Exception ex)
                            {
                                dateTimeSet = false;
                                dateTimeRetries++;
                                CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + fileInfo.FileDestination, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);

                                if (dateTimeRetries < 5)
                                {
                                    Thread.Sleep(1000);
                                    CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date: " + dateTimeRetries);
                                }
                            }
                        } while (dateTimeRetries < 5 && dateTimeSet == false);

                        // Counter and flag are reset so the attribute step gets its own five
                        // attempts; attributes are set after the write time.
                        dateTimeRetries = 0;
                        dateTimeSet = false;
                        do
                        {
                            try
                            {
                                File.SetAttributes(fileInfo.FileDestination, (FileAttributes)fileInfo.FileAttributes);
                                dateTimeSet = true;
                            }
                            catch (Exception ex)
                            {
                                dateTimeSet = false;
                                dateTimeRetries++;
                                CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " + fileInfo.FileDestination, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                if (dateTimeRetries < 5)
                                {
                                    Thread.Sleep(1000);
                                    CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + dateTimeRetries);
                                }
                            }
                        } while (dateTimeRetries < 5 && dateTimeSet == false);
                    }

                    // cleanup files
                    try
                    {
                        // For a completed ranged item FileSource now names the reassembly file,
                        // which may already be gone; File.Delete does not throw for a missing
                        // file.
                        if (fileItem.DeleteAfterCopy == true)
                        {
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + fileInfo.FileSource);
                            File.Delete(fileInfo.FileSource);
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (fileInfo.FileSource == null ? "" : fileInfo.FileSource), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                        CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                    }

                    // Reports the outcome with the code CopyFile set; items that returned early
                    // through continue do not reach this line.
                    eventCopyComplete(fileInfo.FileId, bSuccess, error);
                }
                catch (Exception ex)
                {
                    // Exceptions land here from the size check, which already raised its event, or
                    // from any other step; this block only logs, so no completion event is raised
                    // from it.
                    CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + (fileItem != null ? finalDestination : string.Empty), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                }
                finally
                {
                    // A failed item must not leave a file at finalDestination, which for block
                    // items is the delta repository path; fileItem is non-null here because null
                    // items were skipped before the try.
                    if (string.IsNullOrEmpty(fileItem.FilePath) == false)
                    {
                        if (bSuccess == false && File.Exists(finalDestination) == true)
                        {
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + finalDestination);
                                File.Delete(finalDestination);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (finalDestination == null ? "" : finalDestination), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                            }
                        }
                    }
                }
            } while (_restoreWorker.IsWorkerAborted() == false);
            // Clears the busy flag after the abort check ends the loop.
            _bIsCopyProcessingFile = false;
        }

        /// <summary>
        /// For each queued pair, the delta thread resolves the cached base and changed files and
        /// picks a free destination name. It merges them into the restore location by the method
        /// the source item's flags select and applies the changed item's date and attributes. It
        /// then deletes both inputs and reports through eventXDeltaComplete.
        /// </summary>
        private void DeltaFeederThread()
        {
            // Invariant culture for this thread, as in the copy thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            do
            {
                // Same polling as the copy thread: 100 ms sleeps while the queue is empty, and an
                // abort check only then or after each item.
                if (_restoreWorker.GetDeltaQueueCount() == 0)
                {
                    this._bIsXDeltaProcessingFile = false;
                    Thread.Sleep(100);
                    if (_restoreWorker.IsWorkerAborted())
                        break;
                    continue;
                }

                _bIsXDeltaProcessingFile = true;
#region Variables
                // Each delta item pairs the source file (BlockSourceItem) with the changed file
                // (BLockItem); output goes to the source item's restore location.
                RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetDeltaItemFromDeltaQueue();
                RestoreFileInfoItem fileBlockSourceItem = deltaItem.BlockSourceItem;
                RestoreFileInfoItem fileBLockItem = deltaItem.BLockItem;
                string finalDestination = fileBlockSourceItem.RestoreLocation;
                string fileBlockSource = fileBlockSourceItem.TempDeltaRepository;
                string fileBlockChanged = fileBLockItem.TempDeltaRepository;

                // Hash of the source item's FilePath, matching the ID the copy thread used for
                // block sources, since it hashes those only once.
                ulong fileSrcID = HashGenerator.uComputeHashForString(fileBlockSourceItem.FilePath);
                // Without a stored repository path, the source file is looked for under the
                // download cache's DeltaCache folder, named by the decimal ID.
                if (String.IsNullOrEmpty(fileBlockSource))
                {
                    fileBlockSource = _restoreWorker.Options.sDownloadCacheFolder;
                    fileBlockSource = PathHelper.AddBS(fileBlockSource);
                    fileBlockSource += "DeltaCache"; // folder where we'll store the Delta as they are restored
                    fileBlockSource = PathHelper.AddBS(fileBlockSource);
                    fileBlockSource += fileSrcID;
                }
                // The changed file defaults to the same folder, named by sComputeHashForString of
                // the ID's decimal text.
                if (String.IsNullOrEmpty(fileBlockChanged))
                {
                    fileBlockChanged = _restoreWorker.Options.sDownloadCacheFolder;
                    fileBlockChanged = PathHelper.AddBS(fileBlockChanged);
                    fileBlockChanged += "DeltaCache"; // folder where we'll store the Delta as they are restored
                    fileBlockChanged = PathHelper.AddBS(fileBlockChanged); 
                    fileBlockChanged += HashGenerator.sComputeHashForString(fileSrcID.ToString());
                }

		        bool bSuccess = false;
                // Stays ERR_SUCCESS unless the merge fails; the catch reports ERR_DELTARESTORE
                // directly.
                RestoreErrors error = RestoreErrors.ERR_SUCCESS;
#endregion
                try
                {
                    // if the file path is longer than max path then check if we already
                    // have the file in the destianation. if so we will create a new name
                    // otherwise we will keep the name as it is
                    if (fileBlockSourceItem.UseLongPathAsDest == true)
                    {
                        int fileCounter = 0;
                        bool bFileItemChanged = false;
                        // Same free-name search as the copy thread: name(0).ext, name(1).ext and
                        // so on from the original destination, failing with
                        // ERR_FILEPATHLONGERTHENMAX at MAX_PATH characters. A null destination
                        // makes the finally block's File.Exists false, so nothing is deleted after
                        // continue.
                        string TempDest = finalDestination;
                        while (File.Exists(TempDest) == true)
                        {
                            string fileName = Path.GetFileNameWithoutExtension(finalDestination);
                            var extension = Path.GetExtension(finalDestination);
                            string directory = Path.GetDirectoryName(finalDestination);
                            TempDest = PathHelper.AddBS(directory) + fileName + "(" + fileCounter + ")" + extension;

                            if (TempDest.Length >= CoreStaticMembers.MAX_PATH) // if its bigger or equal then max
                            {
                                CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + TempDest, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Ex);
                                eventXDeltaComplete(fileSrcID, false, RestoreErrors.ERR_FILEPATHLONGERTHENMAX);
                                finalDestination = null;
                                break;
                            }
                            ++fileCounter;
                            bFileItemChanged = true;
                        }
                        if (finalDestination == null)
                            continue;

                        // update the name in the restorable list
                        if (bFileItemChanged == true && String.IsNullOrEmpty(TempDest) == false)
                        {
                            // Persists the chosen name so the restore list points at the merged
                            // file.
                            fileBlockSourceItem.RestoreLocation = TempDest;
                            finalDestination = TempDest;
                            ulong id = HashGenerator.uComputeHashForString(fileBlockSourceItem.FilePath);
                            // dont mark the files as changed for scheduled restore
                            _restoreWorker.AddOrUpdateItemInRestoreList(id, fileBlockSourceItem, true);
                        }
                    }
                    
                // Make sure the final destination exist
                    var relativeDestination = Path.GetDirectoryName(finalDestination);
                    // Creates the destination folder itself, outside _FolderCreationLock; a
                    // failure here throws into the catch, which reports ERR_DELTARESTORE.
                    if (!Directory.Exists(relativeDestination))
                    {
                        Directory.CreateDirectory(relativeDestination);
                    }
                    bool bResult = false;

                    // Items whose Flags include the RSyncDelta bit are patched with
                    // RSyncManager.PatchRSync; all others are merged with
                    // xdeltaManager.MergeDeltaFiles. Both take source, changed and output paths
                    // plus the worker's abort handle, and only their success code sets bResult.
                    if ((fileBlockSourceItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta)
                    {
                            RSyncManager rsyncManager = new RSyncManager();
                            RSyncManager.ErrorCodes errRSyncMerge = rsyncManager.PatchRSync(fileBlockSource, fileBlockChanged, finalDestination, _restoreWorker.GetAbortHandle()); 
                        if (errRSyncMerge == RSyncManager.ErrorCodes.Success)
                        {
                            bResult = true;
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                    else
                    {
                        xdeltaManager manager = new xdeltaManager();
                        xdeltaManager.ErrorCodes err = manager.MergeDeltaFiles(fileBlockSource, fileBlockChanged, finalDestination, _restoreWorker.GetAbortHandle());
                        if (err == xdeltaManager.ErrorCodes.ErrSuccess)
                        {
                            bResult = true;
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                    // Success needs both a success code and an output file on disk; otherwise the
                    // item fails with ERR_DELTARESTORE and the finally block removes any output.
                    if (bResult == true && File.Exists(finalDestination))
                    {
                        bSuccess = true;
                        // change the modification date of the file *only* (do not change creation date)
                        {
                            // The write time and, below, the attributes come from the changed
                            // item. Each gets up to five attempts, with a one-second sleep after
                            // each of the first four failures, and a final failure leaves bSuccess
                            // true.
                            bool dateTimeSet = false;
                            int dateTimeRetries = 0;
                            do
                            {
                                try
                                {
                                    File.SetLastWriteTimeUtc(finalDestination, fileBLockItem.ModDate);
                                    dateTimeSet = true;
                                }
                                catch (Exception ex)
                                {
                                    dateTimeSet = false;
                                    dateTimeRetries++;
                                    CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + finalDestination, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);

                                    if (dateTimeRetries < 5)
                                    {
                                        Thread.Sleep(1000);
                                        CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date " + dateTimeRetries);
                                    }
                                }
                            } while (dateTimeRetries < 5 && dateTimeSet == false);
                        }
                        {
                            bool dateTimeSet = false;
                            int dateTimeRetries = 0;
                            do
                            {
                                try
                                {
                                    File.SetAttributes(finalDestination, (FileAttributes)fileBLockItem.FileAttributes);
                                    dateTimeSet = true;
                                }
                                catch (Exception ex)
                                {
                                    dateTimeSet = false;
                                    dateTimeRetries++;
                                    CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " + finalDestination, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                    if (dateTimeRetries < 5)
                                    {
                                        Thread.Sleep(1000);
                                        CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + dateTimeRetries);
                                    }
                                }
                                // Ends the loop after the fifth failure, the same limit the other
                                // retry loops put in their while condition.
                                if (dateTimeRetries >= 5) // dont try to write 1000 times
                                    break;
                            } while (dateTimeSet == false);
                        }
                    }
                    else
                    {
                        bSuccess = false;
                        error = RestoreErrors.ERR_DELTARESTORE;
                    }
                    // Both inputs are deleted whether or not the merge worked. File.Delete does
                    // not throw for a missing file, but if the first delete throws, the second is
                    // skipped and only the log records it.
                    try
                    {
                        CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + fileBlockSource);
                        File.Delete(fileBlockSource);
                        CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + fileBlockChanged);
                        File.Delete(fileBlockChanged);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (fileBlockSource == null ? "" : fileBlockSource) + " OR " + (fileBlockChanged == null ? "" : fileBlockChanged), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                        CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                    }
                    // Raised once here on the normal path; when an earlier step throws, the catch
                    // below raises it instead with ERR_DELTARESTORE.
                    eventXDeltaComplete(fileSrcID, bSuccess, error);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + (fileBlockSourceItem != null ? fileBlockSourceItem.RestoreLocation : string.Empty), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                    eventXDeltaComplete(fileSrcID, bSuccess, RestoreErrors.ERR_DELTARESTORE);
                }
                finally
                {
                    // Remove the file from the restore files
                    // if deltaItem was null, that means there wasnt a delta item at all
                    // then delete the file
                    if (deltaItem != null && bSuccess == false && File.Exists(finalDestination))
                    {
                        // Deletes any output at finalDestination when the item failed, so a
                        // partial merge is not left at the restore location.
                        try
                        {
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + finalDestination);
                            File.Delete(finalDestination);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (finalDestination == null ? "" : finalDestination), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                            CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                        }
                    }
                }
            } while (_restoreWorker.IsWorkerAborted() == false);
            // Clears the busy flag once abort ends the loop.
            _bIsXDeltaProcessingFile = false;
        }

        /// <summary>
        /// Writes one downloaded chunk into the reassembly file at its StartRange and adds its byte
        /// count to FillSize. Once FillSize equals CompressedSize it sets bCopyToFinalDestination
        /// and FinalSource. The whole attempt is repeated up to five times with a 500 ms pause
        /// after each failure, stopping early on abort. FillSize changes only after a complete
        /// write, so a retry rewrites the same range without counting it twice.
        /// </summary>
        private bool CopyChunk(ref CopyFileInfo fileInfo, ref bool bCopyToFinalDestination, ref string FinalSource)
        {
            CoreStaticMembers.ologger.LogToFile("Copy Range File:: ENTER ::");
            FileStream fileStreamRead = null;
            FileStream fileStreamWrite = null;
            bool success = false;
            int copyChunkRetries = 0;

            do
            {
            try
            {
                // The reassembly file sits beside the chunk and is named by the decimal FileId; a
                // chunk at D:\Cache\c1 for ID 42 fills D:\Cache\42 plus _sTempExtension. A chunk
                // path without a directory part throws and uses up a retry.
                string destinationPath = Path.GetDirectoryName(fileInfo.FileSource);
                if (string.IsNullOrEmpty(destinationPath) == false)
                {
                    destinationPath = Path.Combine(destinationPath, fileInfo.FileId.ToString());
                    destinationPath += RestoreCopyManager._sTempExtension;
                }
                else
                    throw new Exception("Failed to determine the range destination for file: " + fileInfo.FileSource);

                // FillSize zero marks the first chunk to arrive, whatever its range. The
                // reassembly file is then created at CompressedSize and the destination temp file
                // at TotalSize, so later chunks can seek anywhere inside them. Existing files are
                // left as they are, and a failure to reserve the destination temp is only logged.
                if (fileInfo.FillSize == 0)
                {
                    if (File.Exists(destinationPath) == false)
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("Creating File: {0} for the first time (Reserving space in cache)", destinationPath));
                        FileStream fileCreator = new FileStream(destinationPath, FileMode.OpenOrCreate,
                            FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                        fileCreator.Seek(0, SeekOrigin.Begin);
                        fileCreator.SetLength((long)fileInfo.CompressedSize);
                        fileCreator.Close();
                    }
                    try
                    {
                        // The same path CopyFile later extracts into and the copy thread deletes
                        // after a failed chunk.
                        var finalDestinationPath = fileInfo.FileDestination + RestoreCopyManager._sTempExtension;
                        if (File.Exists(finalDestinationPath) == false)
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("Creating File: {0} for the first time (Reserving space in final destination)", finalDestinationPath));
                            FileStream fileCreator = new FileStream(finalDestinationPath, FileMode.OpenOrCreate,
                            FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                            fileCreator.Seek(0, SeekOrigin.Begin);
                            fileCreator.SetLength((long)fileInfo.TotalSize);
                            fileCreator.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed to reserve space on destination drive for file: " + fileInfo.FileDestination);
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    }
                }
                else
                {
                    // Any later chunk needs the reassembly file from earlier chunks; if it is
                    // gone, the attempt throws, is retried, and finally fails.
                    if (File.Exists(destinationPath) == false)
                        throw new Exception("The temp file has been deleted. Unable to continue restore of file: " +
                            fileInfo.FileDestination);
                }


                CoreStaticMembers.ologger.LogToFile("Starting the copy process");
                CoreStaticMembers.ologger.LogToFile("Range Start: " + fileInfo.StartRange.ToString());
                CoreStaticMembers.ologger.LogToFile("Range End: " + fileInfo.EndRange.ToString());

                CoreStaticMembers.ologger.LogToFile(string.Format("Copying from: \"{0}\" to \"{1}\"", fileInfo.FileSource, destinationPath));
                fileStreamRead = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, _nCopyBufferSize,
                   FileOptions.SequentialScan);
                fileStreamWrite = new FileStream(destinationPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite
                    , _nCopyBufferSize);
                // Chunks may arrive in any order; each is written at its own offset, e.g.
                // StartRange 4194304 places the chunk's first byte at 4 MiB.
                fileStreamWrite.Seek((long)fileInfo.StartRange, SeekOrigin.Begin);

                byte[] fileBytes = new byte[_nCopyBufferSize];
                ulong totalCurrentCopySize = 0;
                int result;

                while ((result = fileStreamRead.Read(fileBytes, 0, fileBytes.Length)) > 0)
                {
                    fileStreamWrite.Write(fileBytes, 0, result);
                    totalCurrentCopySize += (ulong)result;
                    // Progress counts only this chunk's bytes and reports half of them, rounded
                    // up: 3 bytes written report 2.
                    eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize,
                        (ulong)Math.Ceiling(totalCurrentCopySize * .5));
                    fileBytes = new byte[_nCopyBufferSize];
                    // Abort throws into the catch, and the loop condition then stops the retries.
                    if (_restoreWorker.IsWorkerAborted() == true)
                    {
                        throw new Exception("Copy aborted by user");
                    }
                }
                // Closing flushes the written bytes before FillSize is advanced and completion is
                // tested.
                if (fileStreamRead != null)
                    fileStreamRead.Close();

                if (fileStreamWrite != null)
                    fileStreamWrite.Close();

                // For CompressedSize 10485760 and chunks of 4194304, 4194304 and 2097152 bytes,
                // FillSize goes 4194304, 8388608, 10485760, and only the third chunk sets
                // bCopyToFinalDestination.
                fileInfo.FillSize += totalCurrentCopySize;
                if (IsRangeFileCompleted(fileInfo) == true)
                {
                    CoreStaticMembers.ologger.LogToFile("Ranegd file has completed, time to move to the final destination");
                    bCopyToFinalDestination = true;
                }



                // Set on every successful attempt, but CopyFile uses it only when the file is
                // complete.
                FinalSource = destinationPath;
                CoreStaticMembers.ologger.LogToFile("Copy range operation was successful");
                CoreStaticMembers.ologger.LogToFile("Chunk Source: " + fileInfo.FileSource);
                CoreStaticMembers.ologger.LogToFile("Chunk Size: " + totalCurrentCopySize.ToString());
                CoreStaticMembers.ologger.LogToFile("Original File: " + fileInfo.FileDestination);
                CoreStaticMembers.ologger.LogToFile("Final Source: " + FinalSource);
                success = true;

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception while copying range file: " + fileInfo.FileSource);
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);

                if (fileStreamRead != null)
                    fileStreamRead.Close();

                if (fileStreamWrite != null)
                    fileStreamWrite.Close();

                success = false;
                // A failed attempt clears both outputs, so a retry that also fails never reports
                // completion.
                bCopyToFinalDestination = false;
                FinalSource = "";
                copyChunkRetries++;

                Thread.Sleep(500);
            }

            } while (copyChunkRetries < 5 && _restoreWorker.IsWorkerAborted() == false && success == false);
            return success;
        }

        /// <summary>
        /// Exact comparison with CompressedSize, the size the reassembly file is created at; a
        /// FillSize above or below it means not complete.
        /// </summary>
        private bool IsRangeFileCompleted(CopyFileInfo fileInfo)
        {
            return (fileInfo.FillSize == fileInfo.CompressedSize);
        }
        /// <summary>
        /// Puts one item at FileDestination and sets error on every return path. Ranged items first
        /// go through CopyChunk, and the method returns after each chunk until the last one. On the
        /// last chunk the reassembly file becomes the source, and output goes to the destination
        /// plus _sTempExtension, which is moved over the destination at the end. Any existing
        /// destination is deleted, then the source is unzipped with the optional password or copied
        /// as is. Exceptions reaching the outer catch map to ERR_FAILEDWRITETOFILE.
        /// </summary>
        public bool CopyFile(ref CopyFileInfo fileInfo, ref RestoreErrors error)
        {
            FileStream fileStreamRead = null;
            FileStream fileStreamWrite = null;
            CrcCalculatorStream fileCrcCalculator = null;
            try
            {
                // we make sure that the directory exits before writing the file
                InsureDirectoryExistence(fileInfo.FileDestination);
                
                bool bCopyRange2Destination = false;
		        string finalSource = string.Empty;

                string destinationFile = fileInfo.FileDestination;
                if (fileInfo.IsRangedFile == true)
                {
                    bool copyResult = CopyChunk(ref fileInfo, ref bCopyRange2Destination, ref finalSource);
                    // Raised for every ranged call before the outcome is checked; the chunk's
                    // failure code is the same server error value used below.
                    eventCopyChunkComplete(fileInfo.OffsetID, copyResult ,  copyResult ? RestoreErrors.ERR_SUCCESS : RestoreErrors.ERR_ZOOLZSERVERERROR); // triggers the restore range to move on
                    // Three outcomes: chunk written but file incomplete returns true; chunk failed
                    // returns false; chunk written and file complete falls through to extract the
                    // reassembly file.
                    if (copyResult == true && bCopyRange2Destination == false)
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("Range: {0} to {1} was restored successfully", fileInfo.StartRange, fileInfo.EndRange));
                        error = RestoreErrors.ERR_SUCCESS;
                        return true;
                    }
                    else if (copyResult == false)
                    {
                        CoreStaticMembers.ologger.LogError("Failed to copy ranged file");
                        error = RestoreErrors.ERR_ZOOLZSERVERERROR;
                        return false;
                    }
                    // after copying the chunk we set the source file to be the chunk, since
                    // it is the real core copy method (it handles encrypted/compressed/normal files etc. 
                    fileInfo.FileSource = finalSource;
                    // we also copy to a temp destination, since the file was encrypted/compressed ans so forth
                    destinationFile += RestoreCopyManager._sTempExtension;

                    CoreStaticMembers.ologger.LogToFile(string.Format("Ranged File: \"{0}\" was completed.... Time to move it to the file destination", destinationFile));
                    CoreStaticMembers.ologger.LogToFile("Copy Source: " + fileInfo.FileSource);
                    CoreStaticMembers.ologger.LogToFile("Copy Destination: " + destinationFile);
                }

                if (File.Exists(fileInfo.FileDestination) == true)
                {
                    // Up to five delete attempts with no pause between them; each is confirmed
                    // with File.Exists, and a file that cannot be removed fails the item before
                    // anything is written.
                    int fileDeleteRetries = 0;
                    bool retryDone = false;
                    do
                    {
                        try
                        {
                            File.Delete(fileInfo.FileDestination);
                            // verify if the file was deleted, just to make sure
                            if (File.Exists(fileInfo.FileDestination) == true)
                            {
                                throw new Exception("Failed deleting file: " + fileInfo.FileDestination);
                            }
                            retryDone = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed deleting old file in destination", ex);
                            fileDeleteRetries++;
                        }
                    } while (fileDeleteRetries < 5 && retryDone == false);

                    if (retryDone == false)
                    {
                        CoreStaticMembers.ologger.LogError("Failed to copy file: " + fileInfo.FileDestination +
                            "Failed deleting file in destination");
                        error = RestoreErrors.ERR_FAILEDWRITETOFILE;
                        return false;
                    }
                }

                if (fileInfo.IsCompressed == true)
                {
                    CoreStaticMembers.ologger.LogToFile("File is compressed");

                    // for unkonwn reasons, zip stream sometimes fails to exteact the file
                    // we want to retry a few times..
                    bool zipCompleted = false;
                    // Up to five unzip attempts with a 500 ms pause after each failure; every
                    // attempt reopens the source and the destination from the start.
                    int unzipRetries = 0;
                    string unzipException = string.Empty;
                    do
                    {
                        try
                        {

                    fileStreamRead = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        ZipInputStream inputStream = new ZipInputStream(fileStreamRead);
                        try
                        {

                            // Only the first zip entry is read; the password is set before any
                            // Read call so encrypted entries can be decoded.
                            ZipEntry entry = inputStream.GetNextEntry();
                            if (fileInfo.IsEncrypted == true)
                            {
                                inputStream.Password = fileInfo.EncryptionPassword;
                            }

                            byte[] fileBytes = new byte[_nCopyBufferSize];
                            ulong totalCurrentCopySize = 0;
                            int result;
                            ulong progressSize;
                            // OpenOrCreate without truncation: a normal destination was deleted
                            // above, while a ranged destination is the temp file CopyChunk sized
                            // to TotalSize, so writing starts at offset 0 over that reserved
                            // space.
                            fileStreamWrite = new FileStream(destinationFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                            while ((result = inputStream.Read(fileBytes, 0, fileBytes.Length)) > 0)
                            {
                                fileStreamWrite.Write(fileBytes, 0, result);

                                // Ranged files report half the extracted bytes, rounded up,
                                // matching the halving in CopyChunk; 3000001 bytes report 1500001.
                                totalCurrentCopySize += (uint)result;
                                progressSize = totalCurrentCopySize;
                                if (fileInfo.IsRangedFile == true)
                                    progressSize = (ulong)Math.Ceiling(progressSize * .5);

                                eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize,progressSize);
                                fileBytes = new byte[_nCopyBufferSize];
                                if (_restoreWorker.IsWorkerAborted() == true)
                                {
                                    throw new Exception("Copy aborted by user");
                                }
                            }
                            if (fileCrcCalculator != null)
                                fileCrcCalculator.Close();

                            if (fileStreamWrite != null)
                                fileStreamWrite.Close();

                            // The last report uses TotalSize for both numbers, so listeners reach
                            // full progress whatever the halving or extracted byte count.
                            eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);
                            zipCompleted = true;
                        }
                        finally
                        {
                            if (inputStream != null)
                                inputStream.Dispose();
                        }
                        if (fileStreamRead != null)
                            fileStreamRead.Close();
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while unzipping file");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            zipCompleted = false;
                            unzipRetries++;
                            CoreStaticMembers.ologger.LogToFile("Unzip Retries: " + unzipRetries);
                            unzipException = ex.Message;
                            Thread.Sleep(500);
                        }
                    } while (
                            _restoreWorker.IsWorkerAborted() == false
                            &&  (zipCompleted == false && unzipRetries < 5));

                    // After five failed attempts the last exception message is rethrown in a new
                    // exception, which the outer catch turns into ERR_FAILEDWRITETOFILE.
                    if (zipCompleted == false && _restoreWorker.IsWorkerAborted() == false)
                    {
                        CoreStaticMembers.ologger.LogToFile(unzipException, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                        throw new Exception("Failed to restore file: " + fileInfo.FileDestination + " Last exception message: " + unzipException);
                    }
                }
                else
                {
                    // Uncompressed items are copied block by block; progress here is the full byte
                    // count, not halved, even for ranged files.
                    fileStreamRead = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, _nCopyBufferSize,
                        FileOptions.SequentialScan);
                    fileStreamWrite = new FileStream(destinationFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                    byte[] fileBytes = new byte[_nCopyBufferSize];
                    ulong totalCurrentCopySize = 0;
                    int result;

                    while ((result = fileStreamRead.Read(fileBytes, 0, fileBytes.Length)) > 0)
                    {
                        fileStreamWrite.Write(fileBytes, 0, result);
                        totalCurrentCopySize += (uint)result;
                        eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, totalCurrentCopySize);
                        fileBytes = new byte[_nCopyBufferSize];
                        if (_restoreWorker.IsWorkerAborted() == true)
                        {
                            throw new Exception("Copy aborted by user");
                        }
                    }
                    eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);
                    try
                    {
                        if (fileStreamRead != null)
                        {
                            fileStreamRead.Close();
                            fileStreamRead.Dispose();
                            fileStreamRead = null;
                        }

                        if (fileStreamWrite != null)
                        {
                            fileStreamWrite.Close();
                            fileStreamWrite.Dispose();
                            fileStreamWrite = null;
                        }
                    }
                    catch (Exception)
                    { throw; }
                }

                // Completed ranged output is moved from the temp path onto FileDestination. The
                // delete comes first because File.Move fails when the target exists. There are up
                // to ten attempts with a two-second sleep after a failure, and the loop ends as
                // soon as the destination exists.
                if (fileInfo.IsRangedFile == true)
                {
                    if (bCopyRange2Destination == true)
                    {
                        int moveFileRetries = 0;
                        do
                        {
                            try
                            {
                                File.Delete(fileInfo.FileDestination);
                                CoreStaticMembers.ologger.LogToFile(string.Format("File {0} >>>>> {1}", destinationFile, File.Exists(destinationFile) ? "true" : "false"));
                                CoreStaticMembers.ologger.LogToFile(string.Format("Moving File: {0} to {1}", destinationFile, fileInfo.FileDestination));
                                File.Move(destinationFile, fileInfo.FileDestination);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException(string.Format("Failed to finalize file rename file from: {0} to {1}", destinationFile, fileInfo.FileDestination));
                                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                                Thread.Sleep(2000);
                            }
                            ++moveFileRetries;
                        } while (moveFileRetries < 10 && File.Exists(fileInfo.FileDestination) == false);

                        // Still missing after all attempts: the item fails with
                        // ERR_FAILEDWRITETOFILE.
                        if (File.Exists(fileInfo.FileDestination) == false)
                        {
                            CoreStaticMembers.ologger.LogError("Failed renaming file from: " + finalSource + "to: " + fileInfo.FileDestination);
                            error = RestoreErrors.ERR_FAILEDWRITETOFILE;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Closes whichever streams are still referenced and reports ERR_FAILEDWRITETOFILE
                // for any exception, including an abort raised in the plain copy loop.
                CoreStaticMembers.ologger.LogToFile("Exception during copy/extract: " + fileInfo.FileDestination, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                if (fileCrcCalculator != null)
                    fileCrcCalculator.Close();

                if (fileStreamRead != null)
                    fileStreamRead.Close();

                if (fileStreamWrite != null)
                    fileStreamWrite.Close();
                error = RestoreErrors.ERR_FAILEDWRITETOFILE;
                return false;
            }
            error = RestoreErrors.ERR_SUCCESS;
            return true;
        }
    }
}
