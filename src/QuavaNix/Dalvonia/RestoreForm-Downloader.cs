/*
 * Feeds restore items to the downloader in batches, and prepares the restore progress and finish
 * panels and the error texts shown for failed items. ColdStorageDownloadFeeder and DownloadFeeder
 * both walk a list of item keys. For each key they set the local cache path and, for block items,
 * a delta path, and save the item back to the restore worker. Items collect in a batch until it
 * holds RestoreWorkers.MAX_FILES_PER_DOWNLOAD entries or the last key is reached. Each batch gets
 * a fresh DownloadHandler and runs DoDownload on its own thread, while the feeder blocks until the
 * batch countdown, the retry event or the abort event is signalled. _downloadThread,
 * _downloadHandler, _downloadBatchEvent, _currentDownloadBatchFinishedIDs and _restoreNames are
 * shared with the download callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Downloader

        /// <summary>
        /// Queues cold-storage items for download. The keys may be whole-file ids or chunk ids of
        /// ranged files, and each key becomes its own download entry and cache file. The whole run,
        /// including every blocking wait on a batch, happens inside _feederLock, so a second call
        /// waits until the first has finished all its batches.
        /// </summary>
        void ColdStorageDownloadFeeder(List<ulong> keys)
        {
            // Sets the culture of this worker thread first, so the string.Format and ToString
            // calls made here for logging and paths use it rather than whatever the thread
            // inherited.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");
            lock (_feederLock)
            {
                List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();

                
                // The key list must not be empty, because keys[-1] on an empty List throws
                // ArgumentOutOfRangeException. lastid marks when a batch below the size limit gets
                // flushed; if the same value also appears earlier in the list, a flush happens
                // there too.
                ulong lastid = keys[keys.Count - 1];
                // The shared Settings instance is filled with the machine's account details and
                // passed to every DownloadHandler created below.
                Settings oSettings = Settings.GetInstance();
                oSettings.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail
                    , _restoreWorker.GetMachineInfo().AccountPassWord
                    , _restoreWorker.GetMachineInfo().MachineGUID, "", "", "");

                // Raised before any records are written, so code that reads this flag knows
                // cold-storage items have arrived even while this loop is still running.
                _isAnyCSItemReceived = true;
                foreach (ulong key in keys)
                {
                    _restoreWorker.InsertCSReadyItemInDB(key);
                }

                // All ready records are committed before any key is resolved or any batch starts,
                // so they are saved even if a later download blocks or is aborted.
                _restoreWorker.ForceCommitAllPendingTransactions(true);

                foreach (ulong key in keys)
                {
                    // A chunk key resolves to the id of the file it belongs to, and a return of 0
                    // means the key is not a chunk. Example: chunk key 500 of file 42 gives
                    // nFileId 42, while a plain file key 42 gives 0 and falls back to 42 below.
                    ulong nFileId = this._restoreWorker.GetFileIdFromOffset(key);

                    //In case the file is not an offset file return the id itself.
                    if (nFileId == 0)
                    {
                        nFileId = key;
                    }

                    // The restore list is keyed by file id, so chunk keys must be mapped to
                    // nFileId before this lookup.
                    RestoreFileInfoItem info = this._restoreWorker.GetItemInRestoreListByID(nFileId);

                    // Items flagged FakeComplete are reported finished through CopyComplete with
                    // no download and are never added to a batch.
                    if (info.FakeComplete)
                    {
                        CopyComplete(nFileId, true, 0);
                        continue;
                    }

                    string s_url = info.DownloadURL;

                    // Ranged files download each chunk from the chunk's own URL. If the chunk info
                    // is not valid, s_url keeps the file URL here, but the check further down then
                    // skips the key.
                    if (info.IsRangedFile)
                    {
                        RestoreChunkInfo chnkInf = info.GetChunkInfoFromId(key);
                        if (chnkInf.IsValid)
                        {
                            s_url = chnkInf.DownloadURL;
                        }
                    }

                    // The destination is the cache folder with the key appended directly, so the
                    // folder string must already end in a separator. Example: "C:\cache\" plus key
                    // 500 gives "C:\cache\500". Using the key rather than nFileId gives each chunk
                    // its own cache file.
                    RestoreWorkers.DownloadFileInfo finfo = new RestoreWorkers.DownloadFileInfo
                    {
                        sURL = s_url,
                        fileID = key,
                        size = info.FileSizeCompressed,
                        sDownloadDestination = _restoreWorker.Options.sDownloadCacheFolder + key.ToString()
                    };
                    
                    if (info.IsRangedFile)
                    {
                        RestoreChunkInfo ch_info = info.GetChunkInfoFromId(key);


                        // A chunk with no valid info or no URL can't be fetched. The file is
                        // reported failed with Error_Restore_Missing_NFO, unless it is already
                        // finished, and is put on the abort list so its other chunks are not used.
                        if (!ch_info.IsValid || string.IsNullOrEmpty(ch_info.DownloadURL))
                        {
                            CoreStaticMembers.ologger.LogError("Could not get chunk download URL.... File: " + info.FilePath);
                            CoreStaticMembers.ologger.LogError("Skipping File: " + info.FilePath);
                            if (!this._restoreWorker.IsItemRestoreFinished(nFileId))
                            {
                                DownloadComplete((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.FilePopertyNotAccessible,
                                nFileId, RestoreErrors.Error_Restore_Missing_NFO, false);
                            }

                            AddCSFileToAbortList(nFileId);
                            continue;
                        }


                        // The chunk's cache path is stored in the chunk info and written back into
                        // the file item, so later steps can find each chunk's downloaded data by
                        // key.
                        ch_info.TempCacheLocation = finfo.sDownloadDestination;

                        info.AddOrUpdateChunkInfo(key, ch_info);
                    }
                    else
                    {

                        // A whole file with no URL fails the same way as a chunk without one:
                        // reported once and added to the abort list.
                        if (string.IsNullOrEmpty(s_url))
                        {
                            CoreStaticMembers.ologger.LogError("File to be downloaded has no download URL: " + info.FilePath);

                            if (!this._restoreWorker.IsItemRestoreFinished(nFileId))
                            {
                                DownloadComplete((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.FilePopertyNotAccessible,
                                nFileId, RestoreErrors.Error_Restore_Missing_NFO, false);
                            }

                            AddCSFileToAbortList(nFileId);
                            continue;
                        }
                        // For whole files the cache path goes on the item itself, unlike ranged
                        // files, where it goes on the chunk.
                        info.TempCacheLocation = finfo.sDownloadDestination;
                    }

                    // Block-level items also need a delta folder, built as the cache folder, then
                    // "DeltaCache", then the file id, with PathHelper.AddBS applied before each
                    // append. Example: cache folder "C:\cache" and file 42 give the DeltaCache
                    // folder for 42.
                    if (info.IsBlockFile || info.IsBlockSource)
                    {
                        info.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                        info.TempDeltaRepository = PathHelper.AddBS(info.TempDeltaRepository);
                        info.TempDeltaRepository += "DeltaCache";
                        info.TempDeltaRepository = PathHelper.AddBS(info.TempDeltaRepository);
                        info.TempDeltaRepository += nFileId.ToString();

                        if (info.IsBlockSource)
                        {
                            // A block source's delta entry is keyed by its own file id. A block
                            // file's entry, handled below, is keyed by the hash of its FilePath.
                            // Either way, the paths are copied into the delta entry only if that
                            // entry exists.
                            RestoreWorkers.DeltaItem dlitm = _restoreWorker.GetItemFromDeltaListByID(nFileId);
                            if (dlitm != null)
                            {
                                dlitm.BlockSourceItem.TempDeltaRepository = info.TempDeltaRepository;
                                dlitm.BlockSourceItem.TempCacheLocation = info.TempCacheLocation;
                                _restoreWorker.AddOrUpdateItemInDeltaList(nFileId, dlitm, true);
                            }
                            
                        }
                        else
                        {
                            // The hash of the path gives the key of the delta entry that owns this
                            // block file, so its BLockItem can be given the same cache and delta
                            // paths.
                            ulong nMainFileId = HashGenerator.sComputeHashForString(info.FilePath);

                            RestoreWorkers.DeltaItem dlitm = _restoreWorker.GetItemFromDeltaListByID(nMainFileId);
                            if (dlitm != null)
                            {
                                dlitm.BLockItem.TempDeltaRepository = info.TempDeltaRepository;
                                dlitm.BLockItem.TempCacheLocation = info.TempCacheLocation;
                                _restoreWorker.AddOrUpdateItemInDeltaList(nMainFileId, dlitm, true);
                            }
                        }
                        
                    }

                    CoreStaticMembers.ologger.LogToFile(string.Format("Downloading file: \"{0}\" to \"{1}\"", info.FilePath, info.TempCacheLocation));
                    if (info.IsBlockFile || info.IsBlockSource)
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("Block level file will be temporarily stored in: {0}", info.TempDeltaRepository));
                    }


                    // The updated paths are saved into the restore list before the item joins a
                    // batch, so download callbacks that look the item up by id see its cache
                    // location.
                    this._restoreWorker.AddOrUpdateItemInRestoreList(nFileId, info, true);

                    DownloadList.Add(finfo);
                    // A batch is sent when it reaches MAX_FILES_PER_DOWNLOAD or when the key equal
                    // to lastid is reached. The inner Count check makes sure an empty batch never
                    // starts a thread.
                    if (DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD || key == lastid)
                    {
                        if (DownloadList.Count > 0)
                        {
                            // The cold-storage list timer is stopped while this batch runs, and
                            // pending records are committed before the handler starts.
                            StopColdStorageListTimer();
                            _restoreWorker.ForceCommitAllPendingTransactions(true);
                            bool retry = false;
                            // One pass per attempt. A retry repeats the loop with only the entries
                            // not yet finished, and completion or abort ends it.
                            do
                            {
                                // A thread left from an earlier batch or attempt is aborted and
                                // joined before a new one starts, so two DoDownload threads never
                                // share _downloadHandler.
                                if (_downloadThread != null && _downloadThread.IsAlive)
                                {
                                    if (_downloadHandler != null)
                                    {
                                        _downloadHandler.vDownloadAbort(true);
                                    }
                                    _downloadThread.Abort();
                                    _downloadThread.Join();
                                }

                                _downloadHandler = null;
                                GC.Collect();

                                // Every attempt gets a new handler wired to the same callbacks.
                                // The old handler was set to null just before, so nothing holds
                                // it.
                                _downloadHandler = new DownloadHandler();
                                _downloadHandler.MultiThreadedDownload = _restoreWorker.MultiThreadedDownload;
                                _downloadHandler.SetSettings(oSettings);
                                _downloadHandler.eventDownloadComplete += DownloadComplete;
                                _downloadHandler.eventDownloadProgress += DownloadProgress;
                                _downloadHandler.eventDownloadError += DownloadError;
                                _downloadHandler.ReportSpeedEvent += UpdateDownloadSpeed;

                                // _ncdownloadCount is set under _ndownloadcountlock because the
                                // download callbacks read it from other threads.
                                lock (_ndownloadcountlock)
                                {
                                    _ncdownloadCount = DownloadList.Count;
                                    CoreStaticMembers.ologger.LogToFile(string.Format("*********** Download Count: {0} *******************", _ncdownloadCount));
                                }

                                    CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST BEGIN");
                                    foreach (RestoreWorkers.DownloadFileInfo fileinfo in DownloadList) 
                                    {
                                        CoreStaticMembers.ologger.LogToFile(string.Format("{0} ***** {1}", fileinfo.fileID, fileinfo.sURL));
                                    }
                                    CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST END");

                                    // The countdown is sized to the batch, and its handle is index
                                    // 0 of the WaitAny below. It is replaced on every attempt, so
                                    // a retried batch counts only the entries still pending.
                                    _downloadBatchEvent = new GCountdownEvent(DownloadList.Count);
                                    // The lambda captures DownloadList itself, so the thread
                                    // downloads the same list object that the retry branch later
                                    // trims.
                                    _downloadThread = new Thread(() => DoDownload(DownloadList, null));
                                    _downloadThread.Start();

                                    // The feeder blocks here. When several handles are set at
                                    // once, WaitAny returns the lowest index, so completion wins
                                    // over retry and retry wins over abort.
                                    int signalledEvents = WaitHandle.WaitAny(new WaitHandle[] { _downloadBatchEvent.GetHandle(), _retryEvent, _abortEvent });

                                    switch (signalledEvents)
                                    {
                                        // Completion: the finished-id set is cleared under
                                        // DownloadFinishLock, shared with the callbacks that fill
                                        // it, and the handler and thread are stopped. The list is
                                        // then emptied for the next batch and the work is
                                        // committed.
                                        case 0://download complete
                                            lock (DownloadFinishLock)
                                            {
                                                _currentDownloadBatchFinishedIDs.Clear();
                                            }
                                            if (_downloadHandler != null)
                                            {
                                                _downloadHandler.vDownloadAbort(true);
                                            }
                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }
                                            DownloadList.Clear();
                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            retry = false;

                                            _restoreWorker.ForceCommitAllPendingTransactions(true);
                                            break;


                                        // Retry: entries whose ids finished in this attempt are
                                        // removed so they aren't downloaded again. Example: batch
                                        // [7, 8, 9] with 7 finished reruns as [8, 9] with a
                                        // countdown of 2.
                                        case 1: //Retry requested
                                            {
                                                CoreStaticMembers.ologger.LogToFile("Retrying download");
                                                lock (DownloadFinishLock)
                                                {
                                                    // The loop walks a copy because removing from a List
                                                    // while enumerating that same list throws.
                                                    List<RestoreWorkers.DownloadFileInfo> TempList = new List<RestoreWorkers.DownloadFileInfo>(DownloadList);
                                                    foreach (RestoreWorkers.DownloadFileInfo item in TempList)
                                                    {
                                                        if (_currentDownloadBatchFinishedIDs.Contains(item.fileID))
                                                        {
                                                            DownloadList.Remove(item);
                                                        }
                                                    }
                                                    _currentDownloadBatchFinishedIDs.Clear();
                                                }

                                                if (_downloadHandler != null)
                                                {
                                                    _downloadHandler.vDownloadAbort(true);
                                                    _downloadHandler = null;
                                                }
                                                if (_downloadThread.IsAlive)
                                                {
                                                    _downloadThread.Abort();
                                                    _downloadThread.Join();
                                                }
                                                lock (_restoreNames)
                                                {
                                                    _restoreNames.Clear();
                                                }
                                                // _retryEvent is reset before looping, otherwise the
                                                // next WaitAny would return index 1 at once and
                                                // retry without end.
                                                _retryEvent.Reset();

                                                retry = true;

                                                _restoreWorker.ForceCommitAllPendingTransactions(true);
                                                break;
                                            }
                                        // Abort: the handler and thread are stopped and the retry
                                        // loop ends. Unlike in DownloadFeeder, this only leaves
                                        // the switch and retry loop, so the key loop goes on, and
                                        // the IsAbort check after it decides the final step.
                                        case 2: //Abort
                                            {
                                                CoreStaticMembers.ologger.LogToFile("Download aborted");
                                                if (_downloadHandler != null)
                                                {
                                                    _downloadHandler.vDownloadAbort(true);
                                                }
                                                if (_downloadThread.IsAlive)
                                                {
                                                    _downloadThread.Abort();
                                                    _downloadThread.Join();
                                                }
                                                lock (_restoreNames)
                                                {
                                                    _restoreNames.Clear();
                                                }

                                                retry = false;
                                                break;
                                            }
                                        default:
                                            break;
                                    }
                            }
                            while (retry);
                        }
                    }

                }
                 // When the run was not aborted, the cold-storage list check is run directly (with
                 // null sender and args) and its results are committed.
                 if (!IsAbort())
                {
                    ColdStorageCheckListElapsed(null, null);
                    _restoreWorker.ForceCommitAllPendingTransactions(true);
                }

                // The last handler is told to stop, so it does no more work after the feed ends.
                if (_downloadHandler != null)
                {
                    _downloadHandler.vDownloadAbort(true);
                }

                    CoreStaticMembers.ologger.LogToFile("END Download feed");
            }

        }
        /// <summary>
        /// Queues the items of the restore list. Each item is first verified, then either served
        /// from a local hybrid copy or added to a download batch, and batches run the same way as
        /// in ColdStorageDownloadFeeder. This method takes no lock of its own, and an abort returns
        /// from it at once.
        /// </summary>
        void DownloadFeeder()
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");
            List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();
            Dictionary<ulong, RestoreFileInfoItem> HybridList = new Dictionary<ulong, RestoreFileInfoItem>();

            // As in the cold-storage feeder, the key list must not be empty, because keys[-1]
            // throws.
            List<ulong> keys = this._restoreWorker.GetRestoreListKeys();
            ulong lastid = keys[keys.Count - 1];
            Settings oSettings = Settings.GetInstance();
            oSettings.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail
                , _restoreWorker.GetMachineInfo().AccountPassWord
                , _restoreWorker.GetMachineInfo().MachineGUID, "", "", "");

            foreach (ulong key in keys)
            {
                RestoreFileInfoItem info = this._restoreWorker.GetItemInRestoreListByID(key);

                RestoreWorkers.DownloadVerificationError err;
                // VerifyFileDownload can change info through ref, and _lockVerify keeps it from
                // running at the same time on another thread.
                lock (_lockVerify)
                {
                    err = this._restoreWorker.VerifyFileDownload(ref info, false);
                }
                // On failure the verified item is saved first, then reported once unless already
                // finished. FILE_CORRUPT and FILE_UNAVAILABLE report FileCorrupted with
                // Error_Restore_File_Corrupted. Any other failure reports the Success code with
                // Error_Restore_DESTINATION_ACCESS.
                if (err != RestoreWorkers.DownloadVerificationError.SUCCESS)
                {
                    bool IsCorruptFile = false;
                    this._restoreWorker.AddOrUpdateItemInRestoreList(key, info, true);
                    switch (err)
                    {
                        case RestoreWorkers.DownloadVerificationError.FILE_CORRUPT:
                        case RestoreWorkers.DownloadVerificationError.FILE_UNAVAILABLE:
                            IsCorruptFile = true;
                            break;
                        default:
                            break;
                    }
                    if (!this._restoreWorker.IsItemRestoreFinished(key))
                    {
                        DownloadComplete(IsCorruptFile
                            ? LanreNor.DalvoniaErrorCodes.FileCorrupted : LanreNor.DalvoniaErrorCodes.Success, key, IsCorruptFile
                            ? RestoreErrors.Error_Restore_File_Corrupted : RestoreErrors.Error_Restore_DESTINATION_ACCESS, false);
                    }
                    // Only a corrupt or unavailable ranged file is added to the cold-storage abort
                    // list, so its chunks are not used later.
                    if (IsCorruptFile && info.IsRangedFile)
                    {
                        this.AddCSFileToAbortList(key);
                    }
                }
                if (err == RestoreWorkers.DownloadVerificationError.SUCCESS)
                {

                    // Only verified items reach this point. The cache path is the cache folder
                    // with the key appended, as in the cold-storage feeder.
                    RestoreWorkers.DownloadFileInfo finfo = new RestoreWorkers.DownloadFileInfo
                    {
                        sURL = info.DownloadURL,
                        fileID = key,
                        size = info.FileSizeCompressed,
                        sDownloadDestination = _restoreWorker.Options.sDownloadCacheFolder + key.ToString()
                    };

                    info.TempCacheLocation = finfo.sDownloadDestination;

                    // Block items get the delta folder cache folder, then "DeltaCache", then the
                    // key. A block source's delta entry is keyed by its own key, and a block
                    // file's entry by the hash of its FilePath.
                    if (info.IsBlockFile || info.IsBlockSource)
                    {
                        info.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                        info.TempDeltaRepository = PathHelper.AddBS(info.TempDeltaRepository);
                        info.TempDeltaRepository += "DeltaCache";
                        info.TempDeltaRepository = PathHelper.AddBS(info.TempDeltaRepository);
                        info.TempDeltaRepository += key.ToString();

                        if (info.IsBlockSource)
                        {
                            RestoreWorkers.DeltaItem dlitm = this._restoreWorker.GetItemFromDeltaListByID(key);
                            if (dlitm != null)
                            {
                                dlitm.BlockSourceItem.TempDeltaRepository = info.TempDeltaRepository;
                                dlitm.BlockSourceItem.TempCacheLocation = info.TempCacheLocation;
                                this._restoreWorker.AddOrUpdateItemInDeltaList(key, dlitm, true);
                            }
                            
                        }
                        else
                        {
                            ulong nMainFileId = HashGenerator.sComputeHashForString(info.FilePath);
                            
                            RestoreWorkers.DeltaItem dlitm = this._restoreWorker.GetItemFromDeltaListByID(nMainFileId);
                            if (dlitm != null)
                            {
                                dlitm.BLockItem.TempDeltaRepository = info.TempDeltaRepository;
                                dlitm.BLockItem.TempCacheLocation = info.TempCacheLocation;
                                this._restoreWorker.AddOrUpdateItemInDeltaList(nMainFileId, dlitm, true);
                            }
                        }
                        
                    }
                    
                    CoreStaticMembers.ologger.LogToFile(string.Format("Downloading file: \"{0}\" to \"{1}\"", info.FilePath, info.TempCacheLocation));
                    if (info.IsBlockFile || info.IsBlockSource)
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("Block level file will be temporarily stored in: {0}", info.TempDeltaRepository));
                    }
                    this._restoreWorker.AddOrUpdateItemInRestoreList(key, info, true);

                    bool UseHybrid = false;
                    // A hybrid copy is tried only when the hybrid option is on, a hybrid location
                    // is set and this is not a version restore.
                    if (_restoreWorker.Options.sRestoreHybrid && !string.IsNullOrEmpty(_restoreWorker.Options.sHybridLocation) && !_restoreWorker.IsVersionRestore)
                    {
                        string HybridPath = _restoreWorker.GetHybridPath(info);
                        if (File.Exists(HybridPath))
                        {
                            FileInfo FED_Info = new FileInfo(HybridPath);
                            CoreStaticMembers.ologger.LogToFile("hybrid file Modification date:  " + FED_Info.LastWriteTime.ToShortDateString()
                                + " " + FED_Info.LastWriteTime.ToShortTimeString());
                            CoreStaticMembers.ologger.LogToFile("server file Modification date:  " + info.ModDate.ToShortDateString()
                                + " " + info.ModDate.ToShortTimeString());


                            //check file modificationDates
                            double diff = Math.Abs((FED_Info.LastWriteTime - info.ModDate).TotalSeconds);
                            CoreStaticMembers.ologger.LogToFile("Time diff in secs between files = " + diff);

                            // give it an allowance of 300s
                            if (diff <= 300)
                            {
                                UseHybrid = true;

                                // The item's cache path points at the hybrid file, and
                                // DeleteAfterCopy is cleared so the local copy is kept after it is
                                // copied.
                                info.TempCacheLocation = HybridPath;
                                info.DeleteAfterCopy = false;
                                this._restoreWorker.AddOrUpdateItemInRestoreList(key, info, true);

                                        // Dictionary.Add throws on a duplicate key, so each key
                                        // may enter HybridList only once per batch.
                                        HybridList.Add(key, info);

                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogToFile("Time difference between files is too high. Will revert to server file and skip hybrid");
                            }
                        }
                    }


                    // Hybrid items are not put in DownloadList, so they don't count toward
                    // MAX_FILES_PER_DOWNLOAD. They are still handed to DoDownload and counted in
                    // the batch countdown.
                    if (!UseHybrid)
                    {
                        DownloadList.Add(finfo);
                    }
                }
                // The flush check runs for every key, including keys that failed verification, so
                // the last key still flushes the final partial batch.
                if (DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD || key == lastid)
                {
                    // A batch made only of hybrid items still starts a thread, so those items are
                    // processed too.
                    if (DownloadList.Count > 0 || HybridList.Count > 0)
                    {
                        bool retry = false;
                        do
                        {
                            if (_downloadThread != null && _downloadThread.IsAlive)
                            {
                                if (_downloadHandler != null)
                                {
                                    _downloadHandler.vDownloadAbort(true);
                                }
                                _downloadThread.Abort();
                                _downloadThread.Join();
                            }

                            _downloadHandler = null;
                            GC.Collect();

                            _downloadHandler = new DownloadHandler();
                            _downloadHandler.MultiThreadedDownload = _restoreWorker.MultiThreadedDownload;
                            _downloadHandler.SetSettings(oSettings);
                            _downloadHandler.eventDownloadComplete += DownloadComplete;
                            _downloadHandler.eventDownloadProgress += DownloadProgress;
                            _downloadHandler.eventDownloadError += DownloadError;
                            _downloadHandler.ReportSpeedEvent += UpdateDownloadSpeed;

                            // The countdown covers both lists, because DoDownload receives the
                            // download entries and the hybrid items together.
                            _downloadBatchEvent = new GCountdownEvent(DownloadList.Count + HybridList.Count);
                            _downloadThread = new Thread(() => DoDownload(DownloadList, HybridList));
                            _downloadThread.Start();

                            int signalledEvents = WaitHandle.WaitAny(new WaitHandle[] { _downloadBatchEvent.GetHandle(), _retryEvent, _abortEvent });

                            switch (signalledEvents)
                            {
                                // Completion: the lists and shared state are reset for the next
                                // batch. The thread is not aborted here; if it is still alive, the
                                // next batch stops it before starting a new one.
                                case 0://download complete
                                    lock (DownloadFinishLock)
                                    {
                                        _currentDownloadBatchFinishedIDs.Clear();
                                    }
                                    DownloadList.Clear();
                                    //a new list: the batch's thread may still be walking the old one
                                    HybridList = new Dictionary<ulong, RestoreFileInfoItem>();
                                    if (_downloadHandler != null)
                                    {
                                        _downloadHandler.vDownloadAbort(true);
                                    }
                                    lock (_restoreNames)
                                    {
                                        _restoreNames.Clear();
                                    }

                                    retry = false;
                                    break;

                                
                                // Retry: finished ids are removed from both lists. Hybrid items
                                // are copied into a new dictionary of pending entries rather than
                                // removed from the one being walked.
                                case 1: //Retry requested
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Retrying download");
                                        lock (DownloadFinishLock)
                                        {
                                            List<RestoreWorkers.DownloadFileInfo> TempList = new List<RestoreWorkers.DownloadFileInfo>(DownloadList);
                                            foreach (RestoreWorkers.DownloadFileInfo item in TempList)
                                            {
                                                if (_currentDownloadBatchFinishedIDs.Contains(item.fileID))
                                                {
                                                    DownloadList.Remove(item);
                                                }
                                            }
                                            Dictionary<ulong, RestoreFileInfoItem> pendingHybrid = new Dictionary<ulong, RestoreFileInfoItem>();
                                            foreach (KeyValuePair<ulong, RestoreFileInfoItem> hybridItem in HybridList)
                                            {
                                                if (!_currentDownloadBatchFinishedIDs.Contains(hybridItem.Key))
                                                    pendingHybrid.Add(hybridItem.Key, hybridItem.Value);
                                            }
                                            HybridList = pendingHybrid;
                                            _currentDownloadBatchFinishedIDs.Clear();
                                        }
                                        if (_downloadHandler != null)
                                        {
                                            _downloadHandler.vDownloadAbort(true);
                                            _downloadHandler = null;
                                        }
                                        if (_downloadThread.IsAlive)
                                        {
                                            _downloadThread.Abort();
                                            _downloadThread.Join();
                                        }
                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }
                                        // Resetting _retryEvent keeps the next WaitAny from
                                        // returning the same retry signal again.
                                        _retryEvent.Reset();

                                        retry = true;
                                        break;
                                    }
                                // Abort stops the thread before telling the handler to abort, and
                                // then returns, so the rest of the keys are never queued.
                                case 2: //Abort
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Download aborted");
                                        if (_downloadThread.IsAlive)
                                        {
                                            _downloadThread.Abort();
                                            _downloadThread.Join();
                                        }
                                        if (_downloadHandler != null)
                                        {
                                            _downloadHandler.vDownloadAbort(true);
                                        }
                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }

                                        retry = false;
                                        return;
                                    }
                                default:
                                    break;
                            }
                        }
                        while (retry);
                    }
                }
            }
        }
        #endregion



        /// <summary>
        /// Sets the finish panel's localized labels, zeroed counts, size and speed, a 100% label,
        /// and a bar that fills its container.
        /// </summary>
        private void InitializeRestoreFinishPanel()
        {
            this.lblRestoreFinishedPanelTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            this.lblRestoreFinishedStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            this.lblRestoreFinishedState.Text = GHelper.GetResourceString("RESTORE_FINISHED");
            this.lblRestoreFinishedRestoredTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            this.lblRestoreFinishedSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            this.lblRestoreFinishedSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            this.lblRestoreFinishedFailedTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");

            this.lblRestoreFinishedRestored.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            this.lblRestoreFinishedSize.Text = GHelper.SizeFormat(0);
            this.lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);
            this.lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");

            this.lblFinishProgressPercent.Text = "100%";
            // Setting the bar to the container's width and left edge shows it as fully filled.
            this.panelFinishProgBar.Width = this.panalFinishProgBarContainer.Width;
            this.panelFinishProgBar.Left = this.panalFinishProgBarContainer.Left;

            this.btnShowLog.Text = GHelper.GetResourceString("VIEW_LOG");
            this.btnFinish.Image = (Bitmap)GHelper.GetResourceObject("IMG_DONE");
            this.btnFinish.Text = GHelper.GetResourceString("DONE");
            this.RestoreTip.SetToolTip(this.btnFinish, GHelper.GetResourceString("DONE"));
        }

        /// <summary>
        /// Resets the progress panel and the counters shared with download callbacks before a
        /// restore starts. Counters guarded elsewhere are reset under the same locks.
        /// </summary>
        private void InitializeRestoreProgressPanel()
        {
            // A zero width at the inner panel's left edge shows an empty bar.
            this.panelProgressBar.Width = 0;
            this.panelProgressBar.Left = this.panelProgressBarInner.Left;

            lock (_restoreNames)
            {
                this._restoreNames.Clear();
            }
            this._restoreStatusCount.Clear();
            this._currentFilesProgress.Clear();
            this._currentDownloadBatchFinishedIDs.Clear();
            this._currentDownloadBytes = 0;
            this._currentCopyBytes = 0;
            lock (FinishedCountLock)
            {
                this._totalItemsFinished = 0;
            }
            this._totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                this._totalFailedCount = 0;
            }

            this.lblPanelProgressRestoreTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            this.lblRestoreStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            this.lblFileNameStatus.Text = GHelper.GetResourceString("RESTORE_STATUS_READYING");
            this.lblRestoredCountTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            this.lblRestoredFilesCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            this.lblRestoreSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            this.lblRestoreSize.Text = GHelper.SizeFormat(0);
            this.lblRestoreSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            this.lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            this.lblFailedCountTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");
            this.lblFailedCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");
            this.lblRestoreProgress.Text = "0%";

            this.btnAbortRestore.Image = (Bitmap)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
            this.btnAbortRestore.Text = GHelper.GetResourceString("LBL_ABORT");
            this.RestoreTip.SetToolTip(this.btnAbortRestore, GHelper.GetResourceString("LBL_ABORT"));

            this.ImgRunningLoader.Image = (Bitmap)GHelper.GetResourceObject("DASH_LOADER_WHITE");
        }

        /// <summary>
        /// Brings the log view up on the UI thread. When called from another thread, it calls
        /// itself back through Invoke and returns, and the delegate is created once and reused.
        /// </summary>
        private void ShowLog()
        {
            if (InvokeRequired)
            {
                if (_delShowLog == null)
                {
                    _delShowLog = ShowLog;
                }
                // Invoke waits until the UI thread has run ShowLog, and only that second call, now
                // on the UI thread, reaches BtnShowLogClick.
                Invoke(_delShowLog);
                return;
            }
            BtnShowLogClick(null, null);
        }

        /// <summary>
        /// Maps a restore error code to its localized message. Codes not listed, including any
        /// added later, return string.Empty.
        /// </summary>
        private string GetErrorString(RestoreErrors err)
        {
            switch (err)
            {
                case RestoreErrors.Error_Restore_DESTINATION_ACCESS:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS");
                case RestoreErrors.Error_Restore_DESTINATION_TOO_LONG:
                    return GHelper.GetResourceString("IDS_ERR_DEST_TOO_LONG");
                case RestoreErrors.Error_Restore_DELTA_OBJECT:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_BL_FAIL");
                case RestoreErrors.Error_Restore_COPY:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_FAIL");
                case RestoreErrors.Error_Restore_COPY_VERIFICATION:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_CHK_FAIL");
                case RestoreErrors.Error_Restore_DOWNLOAD:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DOWNLOAD_FAIL");
                case RestoreErrors.Error_Restore_Aborted:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_ABORTED");
                case RestoreErrors.Error_Restore_File_Corrupted:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_CORRUPTED");
                case RestoreErrors.Error_Restore_File_Not_Found:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_NOT_FOUND");
                case RestoreErrors.Error_Restore_Missing_NFO:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_MISSING_NFO");
                default:
                    return string.Empty;
            }
        }
    }
}
