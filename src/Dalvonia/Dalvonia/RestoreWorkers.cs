/*
 * Keeps the in-memory state of one restore job and serves it to the copy manager that this class
 * creates. That state is file records by id, source/delta pairs, finished results and a
 * chunk-offset-to-file map, each behind its own lock, together with the byte totals. For cold
 * storage restores the same state is mirrored into a job database through CSDBManager.
 * InitCSRestoreJob attaches the row callbacks, the Read*FromDB methods replay stored rows into the
 * dictionaries through them, and the Insert* methods write changes back. Job settings and account
 * details round-trip through an encrypted XML file, written by CreateCSRestoreJobXml and read by
 * LoadCSReastoreInfoFromXml under a shared static lock. FilterDeltaList prunes pairs that cannot
 * or need not be restored and corrects the totals, while GetHybridPath and the Verify methods
 * decide whether a file still has to be downloaded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Dalvonia.RestoreManager;

using RESTORE_ERROR = LanreNor.RestoreErrors;
using JalteTra;

namespace Dalvonia
{
    /// <summary>
    /// One instance serves one restore; the constructor builds a RestoreCopyManager with this
    /// instance as its argument and relays the manager's four events through private handlers, so
    /// consumers subscribe to the worker and never to the copy manager directly.
    /// </summary>
    public class RestoreWorkers
    {
        /// <summary>
        /// Exposed read-only through MAX_FILES_PER_DOWNLOAD; being static, the same limit applies
        /// to every worker instance in the process.
        /// </summary>
        private static int _MAX_FILES_PER_DOWNLOAD_REQUEST = 2000; // must be greater than the number of files that can be downloaded simultaneously

        /// <summary>
        /// Static, so every worker in the process serialises access to the single cold storage job
        /// XML file; the decrypting read in LoadCSReastoreInfoFromXml and the whole of
        /// CreateCSRestoreJobXml take it.
        /// </summary>
        public static object _csjobxmlLock = new object();

        /// <summary>
        /// LoadCSReastoreInfoFromXml overwrites RL, RO, the cache, alternate, view and machine
        /// paths here; the verification and destination-building calls in this class read these
        /// options.
        /// </summary>
        public RestoreOptions Options = new RestoreOptions(); // restore options

        /// <summary>
        /// Keyed by file id; for a delta pair the block file's key is the hash of the source id's
        /// decimal text, as used in FilterDeltaList and UpdateRestoreSize. Guarded by
        /// _RestoreListLock, although GetRestoreList hands out this very instance.
        /// </summary>
        private Dictionary<ulong, RestoreFileInfoItem> _RestoreList = new Dictionary<ulong, RestoreFileInfoItem>(); // restore list (all restorable items)
        /// <summary>
        /// Keyed by the source file id of each source/block pair and guarded by _DeltaListLock; the
        /// indexer in AddOrUpdateItemInDeltaList lets a later pair replace an earlier one.
        /// </summary>
        private Dictionary<ulong, DeltaItem> _DeltaList = new Dictionary<ulong, DeltaItem>(); // restore delta list
        /// <summary>
        /// Keyed by item path hash and guarded by _FinishedItemsLock; AddFileToFinishedList
        /// swallows duplicate adds, so the first outcome stored for a key is the one that stays.
        /// </summary>
        private Dictionary<ulong, FinishedItems> _FinishedItems = new Dictionary<ulong, FinishedItems>(); // successfully restored items list
        /// <summary>
        /// Guarded by _ChunkReferenceLock; lookups of an unknown offset through GetFileIdFromOffset
        /// yield 0.
        /// </summary>
        private Dictionary<ulong, ulong> _ChunksReferenceList = new Dictionary<ulong, ulong>(); // starting offset of the chunk is the key and the file id is value

        /// <summary>
        /// Set by SetMachineInfo after LoadCSReastoreInfoFromXml has read all its nodes;
        /// CreateCSRestoreJobXml reads its account and GUID fields, so it must be set before the
        /// job file is written.
        /// </summary>
        private MachineInfo _machineInfo = null; // machine info only used for cold storage

        private List<string> _StatusList = new List<string>(); // holds all status in a list to be retrieved easily

        /// <summary>
        /// Built up row by row in DBFileInfoCallback and later adjusted by FilterDeltaList and
        /// UpdateRestoreSize, which replace full block sizes with delta sizes and add an estimate
        /// of delta generation work.
        /// </summary>
        public ulong nTotalCopySize = 0; // total files size to be copied
        /// <summary>
        /// Same accounting as nTotalCopySize but on compressed sizes, and without the 10 percent
        /// delta generation estimate that only the copy total receives.
        /// </summary>
        public ulong nTotalDownloadSize = 0; // total file size in compressed format
        public ulong nCurrentBytesDownloaded = 0; // equals current total bytes downloaded               
        public ulong nCurrentBytesCopied = 0; // equals current total bytes copied   
        public bool bRestoreDeletedFiles = false; // restore deleted files -- used for cold storage only
        public bool bIsColdStorageRestore = false; // if this is a cold storage restore
        /// <summary>
        /// Filled from the CSJobID node on load, where an empty value fails the load, and written
        /// back unchanged by CreateCSRestoreJobXml.
        /// </summary>
        public string sColdStorageJobID = "";
        /// <summary>
        /// Cleared on load whenever the VersionNumber node is missing or unparsable; when true,
        /// VerifyHybridLocation skips the hybrid lookup and reports Success.
        /// </summary>
        public bool IsVersionRestore { get; set; }
        /// <summary>
        /// Written to the job XML only while IsVersionRestore is set, otherwise stored as -1; a
        /// failed parse on load also leaves -1.
        /// </summary>
        public int FileVersion { get; set; }

        public bool EnableDateRange { get; set; }
        private DateTime _dateStart = DateTime.MinValue;
        /// <summary>
        /// The getter drops the time of day while the setter keeps it: a start of 14:30 on some day
        /// reads back as midnight of that day. DateRangeEnd has no such truncation.
        /// </summary>
        public DateTime DateRangeStart { get { return _dateStart.Date; } set { _dateStart = value; } }
        public DateTime DateRangeEnd { get; set; }

        /// <summary>
        /// Persisted as the MultiThread node; a missing node loads as false instead of failing the
        /// job.
        /// </summary>
        public bool MultiThreadedDownload { get; set; }
        /* 
         When not in CS mode the job info is stored in Lists
         otherwise it's stored in cold storage DB (CSRestore.db)
        */
        public static int MAX_FILES_PER_DOWNLOAD
        {
            get
            {
                return _MAX_FILES_PER_DOWNLOAD_REQUEST;
            }
        }
        /// <summary>
        /// Set from the IsEncrypted node on load, where true demands a non-empty EncPass. The XML
        /// writer does not store this flag; it derives IsEncrypted from whether EncryptionPassword
        /// is non-empty.
        /// </summary>
        public bool IsCustomEncrypted = false;
        /// <summary>
        /// May be null; CreateCSRestoreJobXml writes null as an empty EncPass element, and the
        /// loader accepts empty text only while IsCustomEncrypted is false.
        /// </summary>
        public string EncryptionPassword;

        /// <summary>
        /// Created by InitCSRestoreJob; the DB wrappers below test it for null and return false or
        /// do nothing when no cold storage job has been opened.
        /// </summary>
        private CSDBManager _csDBManager;
        private string _csDBPath;

        /// <summary>
        /// Set once in the constructor; AbortWorker waits on it and IsProcessingFiles reads its
        /// in-progress flag.
        /// </summary>
        private RestoreCopyManager _CopyManager;

        /// <summary>
        /// All lock objects and the abort event are created first, because the copy manager built
        /// next receives this instance and the list and queue methods lock on these objects. The
        /// abort event starts unsignalled.
        /// </summary>
        public RestoreWorkers()
        {
            _RestoreListLock = new object();
            _BlockLvelListLock = new object();
            _FinishedItemsLock = new object();
            _ProgressStatusLock = new object();
            _CopyQueueLock = new object();
            _DeltaQueueLock = new object();
            _DeltaListLock = new object();
            _ChunkReferenceLock = new object();

            _eventAbort = new ManualResetEvent(false);

            _CopyManager = new RestoreCopyManager(this);
            _CopyManager.eventCopyComplete += WorkerCopyComplete;
            _CopyManager.eventCopyProgress += WorkerCopyProgress;
            _CopyManager.eventXDeltaComplete += WorkerXDeltaComplete;
            _CopyManager.eventCopyChunkComplete += WorkerCopyChunkComplete;
        }

        /// <summary>
        /// Only disconnects the cold storage database, and only in cold storage mode; finalisers
        /// run at an unknown time on another thread, so ClearWorker is where a caller can
        /// disconnect at a known point.
        /// </summary>
        ~RestoreWorkers()
        {
            if (!bIsColdStorageRestore)
                return;

            if (_csDBManager != null)
                _csDBManager.DisconnectDB();
        }

        //event for notifying the progress (in bytes)
        public delegate void WorkerCopyProgressDelegate(ulong fileId, ulong totalSize, ulong TransferredSize);
        public event WorkerCopyProgressDelegate eventWorkerCopyProgress;
        /// <summary>
        /// Relays per-file byte progress from the copy manager unchanged to this worker's
        /// subscribers.
        /// </summary>
        private void WorkerCopyProgress(ulong fileId, ulong totalSize, ulong TransferredSize)
        {
            eventWorkerCopyProgress(fileId, totalSize, TransferredSize);
        }

        //event for notifying an XDelta action is complete
        public delegate void WorkerXDeltaCompleteDelegate(ulong SourcefileId, bool bSuccess, RESTORE_ERROR code);
        public event WorkerXDeltaCompleteDelegate eventWorkerXDeltaComplete;
        /// <summary>
        /// Relays the copy manager's delta-application result for a source file id, with its
        /// restore error code, unchanged.
        /// </summary>
        private void WorkerXDeltaComplete(ulong SourceFileId, bool bSuccess, RESTORE_ERROR error)
        {
            eventWorkerXDeltaComplete(SourceFileId, bSuccess, error);
        }

        //event for notifying the restore is complete
        public delegate void WorkerCopyCompleteDelegate(ulong fileId, bool bSuccess, RESTORE_ERROR err);
        public event WorkerCopyCompleteDelegate eventWorkerCopyComplete;
        /// <summary>
        /// Relays the copy manager's per-file completion result, carrying success and the restore
        /// error code, unchanged.
        /// </summary>
        private void WorkerCopyComplete(ulong fileId, bool bSuccess, RESTORE_ERROR err)
        {
            eventWorkerCopyComplete(fileId, bSuccess, err);
        }

        public delegate void WorkerCopyChunkCompleteDelegate(ulong offsetId, bool bSuccess, RESTORE_ERROR err);
        public event WorkerCopyChunkCompleteDelegate eventWorkerCopyChunkComplete;
        /// <summary>
        /// Handles completion of one chunk, named by its offset id. It first drops the offset from
        /// the ready-items table and commits, then marks the chunk finished with its URL and temp
        /// location cleared (UpdateChunkInfo commits again), and only then raises the public event,
        /// so listeners see the database already updated. These steps run for failed chunks as
        /// well.
        /// </summary>
        private void WorkerCopyChunkComplete(ulong offsetId, bool bSuccess, RESTORE_ERROR err)
        {
            RemoveReadyCSItemFromDB(offsetId);
            ForceCommitAllPendingTransactions();
            UpdateChunkInfo(offsetId, true);
            eventWorkerCopyChunkComplete(offsetId, bSuccess, err);
        }

        /// <summary>
        /// Deletes the '.zlztmp' temp file beside the destination of every item that has a chunk
        /// reference. Unlike RemoveChunkTempFiles it rebuilds the destination for every item, not
        /// only those without one, and pauses between attempts; a failure on one item is logged and
        /// the sweep goes on.
        /// </summary>
        public void ClearChunkCache()
        {
            foreach (var chunk in _ChunksReferenceList)
            {
                try
                {
                    RestoreFileInfoItem item = GetItemInRestoreListByID(chunk.Value);
                    if (item == null)
                        continue;

                    // Fills RestoreLocation from Options so the temp file name can be derived; the
                    // item is passed by ref, so the call can replace or update the record the loop
                    // works on.
                    VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, Options);
                    if (!String.IsNullOrEmpty(item.RestoreLocation))
                    {
                        string filename = item.RestoreLocation + ".zlztmp";
                        CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + filename);

                        // At most five delete attempts spaced 500 ms apart; a file still locked on
                        // the first two tries is retried after about 0.5 s and again at 1 s.
                        // File.Delete does not throw for a missing file, so an absent file ends
                        // the loop after one attempt.
                        int nTrials = 0;
                        do
                        {
                            System.IO.File.Delete(filename);
                            if (!System.IO.File.Exists(filename))
                                break;
                            
                            Thread.Sleep(500); // wait so that the file gets unlocked 
                            
                        } while (++nTrials < 5);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }
            }
        }

        //event for notifying the DB XML Parsing & filling the lists progress
        public delegate void DBProgressDelegate(double dPercentageComplete);
        /// <summary>
        /// Raised through BeginInvoke, which runs the handler asynchronously and accepts a delegate
        /// with exactly one target, so one handler has to be attached before CreateBackupDB runs.
        /// </summary>
        public event DBProgressDelegate DBProgressEvent;
        /// <summary>
        /// Throttle timestamp for DBProgressEvent; it is an instance field, so a second
        /// CreateBackupDB call measures from the last report of the previous one.
        /// </summary>
        private DateTime _LastProgress = DateTime.Now;
        /// <summary>
        /// Writes every restore list record that has a FilePath into the local restore database,
        /// inside one transaction. Setup runs create-if-missing, connect, begin transaction,
        /// prepare insert. Each flag records a step that succeeded, so the finally block undoes
        /// only those, in reverse order. Any failure, including a single rejected insert, stops the
        /// loop, is logged, and makes the method return false.
        /// </summary>
        public bool CreateBackupDB()
        {
            Settings settings = Settings.GetInstance();
            settings.LoadFeaturesXML();

            MiniDBManager miniDB = new MiniDBManager(settings._DalvoniaPaths.DBPath);

            bool bSuccess = true;
            bool isDBConnected = false;
            bool isTransaction = false;
            bool isReaderInited = false;
            try
            {
                if (!File.Exists(settings._DalvoniaPaths.DBPath))
                {
                    if (!miniDB.CreateDB())
                    {
                        throw new Exception("Failed creating database at path: " + settings._DalvoniaPaths.DBPath);
                    }
                }
                if (!miniDB.ConnectDB())
                {
                    throw new Exception("Failed initializing DB connection");
                }

                isDBConnected = true;

                if (!miniDB.BeginTransaction())
                {
                    throw new Exception("Failed beginning transaction");
                }
                isTransaction = true;

                if (!miniDB.InitInsert())
                {
                    throw new Exception("Failed initializing Insert command");
                }
                isReaderInited = true;

                // Counts every key visited, skipped ones included, so the percentage reaches 100
                // exactly when the loop ends.
                int nItems = 0;
                foreach (ulong itemKey in _RestoreList.Keys)
                {
                    RestoreFileInfoItem item = GetItemInRestoreListByID(itemKey);
                    if (item != null && !String.IsNullOrEmpty(item.FilePath))
                    {
						// insert path item
                        MiniDBManager.DBItem insItem;
                        // The row hash is computed from the restore location, not the backed-up
                        // FilePath, so each row identifies where the file lands on this machine;
                        // Path stores that same location.
                        insItem.Hash = HashGenerator.sComputeHashForString(item.RestoreLocation).ToString();
                        insItem.ModDate = item.ModDate;
                        insItem.Size = item.FileSizeFlat;
                        insItem.Path = item.RestoreLocation;
                        insItem.Flags = (int)item.Flags;

                        if (!miniDB.InsertInDB(insItem))
                        {
                            // abandon
                            throw new Exception("Failed inserting into DB: " + item.RestoreLocation);
                        }
                    }

                    ++nItems;
                    // Reports at most once per 500 ms: with 1000 records and a report due at item
                    // 250 the handler receives 25.0, and the items processed during the next half
                    // second send nothing.
                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, 500);
                    DateTime now = DateTime.Now;
                    if (now >= _LastProgress.Add(ts))
                    {
                        double dPercentageComplete = (double)nItems / _RestoreList.Keys.Count * 100;
                        DBProgressEvent.BeginInvoke(dPercentageComplete, null, null);
                        _LastProgress = now;
                    }
                }
                // The final 100 is sent regardless of the throttle, so the consumer sees
                // completion even if the last report was lower; it is skipped when the loop threw.
                DBProgressEvent.BeginInvoke(100, null, null);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while creating the restore DB", LogActionStatus.Failure, LogActionType.FileOperation);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.FileOperation);
                bSuccess = false;
            }
            finally
            {
                // Teardown mirrors setup in reverse and is gated by the flags: a failed ConnectDB,
                // for example, leaves nothing to end or disconnect.
                if (isReaderInited)
                    miniDB.DeInitInsert();
                if (isTransaction)
                    miniDB.EndTransaction();
                if (isDBConnected)
                    miniDB.DisconnectDB();
            }

            return bSuccess;
        }
        #region DB metadata callbacks
        bool _bIsCSDBInitialized = false; // cs db has been initialized in the beginning and it's safe to work with it
        /// <summary>
        /// Reports the initialisation flag, not a live connection test; ClearWorker and the
        /// finaliser disconnect without clearing it.
        /// </summary>
        public bool IsDBConnected
        {
            get { return _bIsCSDBInitialized; }
        }

        public delegate void DBFileInfoProgressDelegate(long Count);
        /// <summary>
        /// A plain delegate field rather than an event, called directly for replayed file info
        /// rows, so it must be assigned before ReadFileInfoFromDB runs.
        /// </summary>
        public DBFileInfoProgressDelegate DBFileInfoProgressCbk;
        /// <summary>
        /// Reset to zero by ReadFileInfoFromDB and incremented once per replayed row, whether that
        /// row read successfully or not.
        /// </summary>
        long _nTotalFilesProcessed = 0;
        DateTime _lastSentProgressDate = DateTime.MinValue;
        /// <summary>
        /// Minimum 100 ms between DBFileInfoProgressCbk calls; _lastSentProgressDate starts at
        /// MinValue, so the first row always reports.
        /// </summary>
        readonly TimeSpan _progressSpan = new TimeSpan(0, 0, 0, 0, 100);
        
        /// <summary>
        /// Called by CSDBManager for each file info row. Successful rows go into the restore list
        /// with bAddToCSDB false, because the row already exists in the database and writing it
        /// again would duplicate it. The size totals are added for failed rows too, using whatever
        /// sizes the passed item carries.
        /// </summary>
        private void DBFileInfoCallback(ulong key, RestoreFileInfoItem item, bool bSuccess)
        {
            if (bSuccess)
            {
                AddOrUpdateItemInRestoreList(key, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from restorefileinfo table");
                CoreStaticMembers.ologger.LogError("Source ID: " + key.ToString());
            }

            nTotalCopySize += item.FileSizeFlat;
            nTotalDownloadSize += item.FileSizeCompressed;

            // send the progress when restore list has been filled
            ++_nTotalFilesProcessed;

            DateTime now = DateTime.Now;
            if (now >= _lastSentProgressDate.Add(_progressSpan))
            {
                _lastSentProgressDate = now;
                DBFileInfoProgressCbk(_nTotalFilesProcessed);
            }           
        }

        /// <summary>
        /// Rebuilds a DeltaItem from one deltaitems row by looking both ids up in the restore list,
        /// so file info rows must be replayed first; otherwise both sides become the blank items
        /// returned for unknown ids. The pair is stored with bWriteToDB false, since it came from
        /// the database.
        /// </summary>
        private void DBDeltaInfoCallback(ulong sourceKey, ulong deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess)
        {
            if (bSuccess)
            {
                RestoreFileInfoItem sourceItem = GetItemInRestoreListByID(sourceKey);
                RestoreFileInfoItem deltaItem = GetItemInRestoreListByID(deltaKey);

                DeltaItem item = new DeltaItem() { BlockSourceItem = sourceItem, BLockItem = deltaItem, HasBlockItem = bHasBlock, bIsLinkedItemRestoredSuccessfully = isLinkedRestored, IsAnyItemFinished = isAnyItemFinished };

                AddOrUpdateItemInDeltaList(sourceKey, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from deltaitems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + sourceKey.ToString());
            }
        }

        /// <summary>
        /// Replays one finisheditems row into the in-memory list under its path hash, without
        /// writing it back.
        /// </summary>
        private void DBFinishedItemsCallback(FinishedItems item, bool bSuccess)
        {
            if (bSuccess)
            {
                AddFileToFinishedList(item.ItemPathHash, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from finisheditems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + item.ItemPathHash.ToString());
            }
        }

        /// <summary>
        /// Filled by DBLastReadyItemsCallback with file ids whose data was ready when the job was
        /// last saved; chunk offsets from the table are translated to their owning file id before
        /// being added.
        /// </summary>
        public List<ulong> PendingCSReadyIDs = new List<ulong>();
        /// <summary>
        /// Resolves a ready-item key that may be a chunk offset: GetFileIdFromOffset yields 0 for
        /// keys outside the chunk map, and the key is then used as a file id itself, so chunk rows
        /// must be replayed before this. A key without a record that has a FilePath is recorded as
        /// a failed finished item with the invalid-download-URL error, and that outcome is written
        /// to the database.
        /// </summary>
        private void DBLastReadyItemsCallback(ulong key, bool bSuccess)
        {
            ulong fileId = GetFileIdFromOffset(key);
            if (fileId == 0) // chunk file
                fileId = key;

            RestoreFileInfoItem item = GetItemInRestoreListByID(fileId);
            if (bSuccess && item != null && !String.IsNullOrEmpty(item.FilePath))
                PendingCSReadyIDs.Add(fileId);
            else
            {
                CoreStaticMembers.ologger.LogError("No download url specified for file: " + item.FilePath);
                CoreStaticMembers.ologger.LogError("File will be added to failed list");

                // we could not find this item and should add it to failed items list
                FinishedItems itemFinished = new FinishedItems()
                {
                    ErrorCode = RESTORE_ERROR.RESTORE_ERROR_INVALID_DOWNLOAD_URL,
                    IsSuccess = false,
                    ItemPath = item.RestoreLocation,
                    ItemPathHash = fileId
                };

                AddFileToFinishedList(itemFinished.ItemPathHash, itemFinished, true);
            }
        }

        /// <summary>
        /// Replays one chunk row. The file must already be in the restore list with a FilePath, and
        /// the offset must be non-zero, since 0 is the not-found value of GetFileIdFromOffset. The
        /// offset is registered in the chunk map, the chunk info is stored on the file record, and
        /// the record is put back without a database write.
        /// </summary>
        private void ChunksItemsCallback(ulong fileID, ulong offsetID, RestoreChunkInfo item)
        {
            RestoreFileInfoItem fileItem = GetItemInRestoreListByID(fileID);
            if (fileItem == null || String.IsNullOrEmpty(fileItem.FilePath) || offsetID == 0)
            {
                CoreStaticMembers.ologger.LogError("Invalid fileID for chunk item");
                CoreStaticMembers.ologger.LogError(string.Format("FileID: {0} ### OffsetID: {1}", fileID, offsetID));
                return;
            }
            AddChunkReference(offsetID, fileID);

            fileItem.AddOrUpdateChunkInfo(offsetID, item);
            AddOrUpdateItemInRestoreList(fileID, fileItem, false);
        }
        #endregion
        /// <summary>
        /// Restores cold storage job settings from the encrypted job file. The file is decrypted
        /// under _csjobxmlLock with the settings key and parsed, then each JobInfo child is read in
        /// turn. A missing required node throws, and the method returns false. RestoreDeleted,
        /// VersionRestore, VersionNumber, MultiThread and the machine paths fall back to defaults.
        /// Properties assigned before a throwing node keep their new values; the machine info is
        /// stored only at the end.
        /// </summary>
        public bool LoadCSReastoreInfoFromXml()
        {
            Settings settings = Settings.GetInstance();

            if (String.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("Failed reading CSRestore folder path");
                return false;
            }

            if (!Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("CS Restore directory does not exist");
                return false;
            }

            string restoreJobInfo = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, Settings.DalvoniaCSRestoreXmlName);

            if (File.Exists(restoreJobInfo))
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps XmlDocument from fetching external DTDs or entities that
                // the decrypted content might reference.
                doc.XmlResolver = null;
                try
                {
                    string content = String.Empty;                    
                    // The lock covers only the decrypting read, so a concurrent
                    // CreateCSRestoreJobXml in any instance cannot replace the file while it is
                    // being read.
                    lock (_csjobxmlLock)
                    {
                        Settings.LoadSecureFile(restoreJobInfo, settings._MK, ref content);
                    }

                    // An empty decrypted result counts as a failed read and, through the catch
                    // below, makes the method return false.
                    if (String.IsNullOrEmpty(content))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }

                    MachineInfo info = new MachineInfo();

                    doc.LoadXml(content);

                    XmlNode node = doc.SelectSingleNode(@"JobInfo/Email");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        info.AccountEmail = node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading email value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/Password");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        info.AccountPassWord = node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading AccountPassWord value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachineGUID");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        info.MachineGUID = node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading MachineGUID value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/CSJobID");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        sColdStorageJobID = node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading CSJobID value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/RestoreDeleted");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        // Only the exact text 1 enables the flag; text such as true or yes reads
                        // as false. The other flag nodes in this method follow the same rule.
                        bRestoreDeletedFiles = (node.InnerText == "1");
                    }
                    else
                    {
                        bRestoreDeletedFiles = false;
                        // not a critical information
                        CoreStaticMembers.ologger.LogError("Failed reading RestoreDeleted value from xml, deleted files will be skipped if encountered");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/VersionRestore");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        IsVersionRestore = (node.InnerText == "1");
                    }
                    else
                    {
                        // Not a critical info > assume normal restore
                        CoreStaticMembers.ologger.LogError("Failed reading version restore info from xml -- assuming normal restore");
                        IsVersionRestore = false;
                    }
                    node = doc.SelectSingleNode(@"JobInfo/VersionNumber");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        try {
                            // Convert.ToInt32 throws FormatException or OverflowException for text
                            // such as v2; either one turns the job into a normal restore instead
                            // of failing the load.
                            FileVersion = Convert.ToInt32(node.InnerText);
                        }
                        catch (Exception e){
                            // Not a critical info > assume normal restore
                            // invalid version?
                            CoreStaticMembers.ologger.LogException("Exception parsing version info from CS XML, assuming normal restore", e);
                            FileVersion = -1;
                            IsVersionRestore = false;
                        }
                    }
                    else
                    {
                        // Not a critical info > assume normal restore
                        CoreStaticMembers.ologger.LogError("Error parsing version info from CS XML, assuming normal restore");
                        FileVersion = -1;
                        IsVersionRestore = false;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/IsEncrypted");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        IsCustomEncrypted = (node.InnerText == "1");
                    }
                    else
                    {
                        throw new Exception("Failed reading IsEncrypted value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MultiThread");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        MultiThreadedDownload = (node.InnerText == "1");
                    }
                    else
                    {
                        MultiThreadedDownload = false;
                    }
                    
                    // The element must exist even for unencrypted jobs; only its text may then be
                    // empty.
                    node = doc.SelectSingleNode(@"JobInfo/EncPass");
                    if (node != null)
                    {
                        EncryptionPassword = node.InnerText;
                        if (IsCustomEncrypted && String.IsNullOrEmpty(EncryptionPassword))
                        {
                            throw new Exception("Empty encryption password specified in xml");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed reading IsEncrypted value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/RL");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        // The integer is cast straight into the enum, so an undefined number loads
                        // without error, while non-numeric text throws and fails the whole load.
                        Options.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(node.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading Restore location options value from xml");
                    }

                    node = doc.SelectSingleNode(@"JobInfo/RO");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        Options.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(node.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading Restore options value from xml");
                    }
                    
                    node = doc.SelectSingleNode(@"JobInfo/CachePath");
                    if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    {
                        Options.sDownloadCacheFolder = node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading CachePath value from xml");
                    }

                    // The element must be present, but its text is required only when RL selects
                    // the alternative location.
                    node = doc.SelectSingleNode(@"JobInfo/AlternateRestorePath");
                    if (node != null)
                    {
                        Options.sAlternativeLocation = node.InnerText;
                        if (Options.RL == RestoreOptions.RestoreLocation.RL_ALTERNATIVE && String.IsNullOrEmpty(Options.sAlternativeLocation))
                        {
                            throw new Exception("Could not read alternative restore location from xml");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed reading AlternateRestorePath value from xml");
                    }
                    
                    // The element is required but may be empty.
                    node = doc.SelectSingleNode(@"JobInfo/ViewPath");
                    if (node != null)
                    {
                        Options.sCurrentViewParentPath = node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading ViewPath value from xml");
                    }
                    
                    // Cleared first so that entries from an earlier load do not survive; each of
                    // the nine machine path nodes is optional and is stored when present, even
                    // with empty text.
                    Options.RestoreMachinePaths.Clear();
                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathDesktop");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDesktop] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathDocuments");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDocuments] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathMusic");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathMusic] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathPictures");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathPictures] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathProgramData");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgramData] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathProgFiles64");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles64] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathProgFiles86");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles86] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathVideos");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathVideos] = node.InnerText;
                    }

                    node = doc.SelectSingleNode(@"JobInfo/MachinePaths/PathWindows");
                    if (node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathWindows] = node.InnerText;
                    }

                    // Stored only after every node has been read, so a load that throws leaves the
                    // previous machine info in place.
                    SetMachineInfo(info);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading restore info file");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    return false;
                }

                return true;
            }
            // A missing job file is a normal false return with an error log, not an exception.
            CoreStaticMembers.ologger.LogError("Could not find restore info file");
            return false;

        }

        /// <summary>
        /// Serialises the job settings, the account details from _machineInfo and the machine path
        /// map into a JobInfo document, and saves it encrypted with the settings key, in the layout
        /// LoadCSReastoreInfoFromXml reads. The whole method, directory creation included, runs
        /// under _csjobxmlLock. It returns false when no job folder path is set. A null
        /// _machineInfo or a failed save is logged and also returns false.
        /// </summary>
        public bool CreateCSRestoreJobXml()
        {
             //Cold storage only
            lock (_csjobxmlLock)
            {
                Settings settings = Settings.GetInstance();
                
                if (!String.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
                {
                    Directory.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                }
                else
                {
                    return false;
                }

                string restoreJobInfo = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, Settings.DalvoniaCSRestoreXmlName);

                try
                {
                    XmlDocument doc = new XmlDocument();

                    XmlNode parent = doc.CreateElement("JobInfo");

                    XmlElement keyEmail = doc.CreateElement("Email");
                    keyEmail.InnerText = _machineInfo.AccountEmail;
                    parent.AppendChild(keyEmail);

                    XmlElement keyPassword = doc.CreateElement("Password");
                    keyPassword.InnerText = _machineInfo.AccountPassWord;
                    parent.AppendChild(keyPassword);

                    XmlElement keyGUID = doc.CreateElement("MachineGUID");
                    keyGUID.InnerText = _machineInfo.MachineGUID;
                    parent.AppendChild(keyGUID);

                    XmlElement keyJobID = doc.CreateElement("CSJobID");
                    keyJobID.InnerText = sColdStorageJobID;
                    parent.AppendChild(keyJobID);

                    XmlElement keyRestoreDeleted = doc.CreateElement("RestoreDeleted");
                    keyRestoreDeleted.InnerText = (bRestoreDeletedFiles) ? "1" : "0";
                    parent.AppendChild(keyRestoreDeleted);

                    XmlElement keyVersionRest = doc.CreateElement("VersionRestore");
                    keyVersionRest.InnerText = (IsVersionRestore) ? "1" : "0";
                    parent.AppendChild(keyVersionRest);

                    XmlElement keyVersionRestNumb = doc.CreateElement("VersionNumber");
                    // Writes -1 when the job is not a version restore, the same value the loader
                    // assigns when it falls back to a normal restore.
                    keyVersionRestNumb.InnerText = (IsVersionRestore) ? FileVersion.ToString() : "-1";
                    parent.AppendChild(keyVersionRestNumb);

                    XmlElement keyIsEnc = doc.CreateElement("IsEncrypted");
                    // Derived from the password, not from IsCustomEncrypted: a non-empty password
                    // writes 1, a null or empty one writes 0.
                    keyIsEnc.InnerText = (!String.IsNullOrEmpty(EncryptionPassword)) ? "1" : "0";
                    parent.AppendChild(keyIsEnc);

                    XmlElement keyEncPass = doc.CreateElement("EncPass");
                    keyEncPass.InnerText = (EncryptionPassword != null) ? EncryptionPassword : "";
                    parent.AppendChild(keyEncPass);

                    XmlElement keyRL = doc.CreateElement("RL");
                    keyRL.InnerText = ((int)Options.RL).ToString();
                    parent.AppendChild(keyRL);

                    XmlElement keyRO = doc.CreateElement("RO");
                    keyRO.InnerText = ((int)Options.RO).ToString();
                    parent.AppendChild(keyRO);

                    XmlElement keyDownloadCache = doc.CreateElement("CachePath");
                    keyDownloadCache.InnerText = Options.sDownloadCacheFolder;
                    parent.AppendChild(keyDownloadCache);

                    XmlElement keyMultiDownload = doc.CreateElement("MultiThread");
                    keyMultiDownload.InnerText = (MultiThreadedDownload) ? "1" : "0";
                    parent.AppendChild(keyMultiDownload);

                    XmlElement keyALTPath = doc.CreateElement("AlternateRestorePath");
                    keyALTPath.InnerText = Options.sAlternativeLocation;
                    parent.AppendChild(keyALTPath);

                    XmlElement keyViewPath = doc.CreateElement("ViewPath");
                    keyViewPath.InnerText = Options.sCurrentViewParentPath;
                    parent.AppendChild(keyViewPath);
                    
                    // Only entries present in RestoreMachinePaths are written; keys outside the
                    // nine handled cases fall to default and are dropped.
                    XmlNode keyMachinePaths = doc.CreateElement("MachinePaths");

                    foreach (var path in Options.RestoreMachinePaths)
                    {
                        switch (path.Key)
                        {
                            case RestoreOptions.MachinePaths.PathDesktop:
                                XmlElement keyDesktop = doc.CreateElement("PathDesktop");
                                keyDesktop.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyDesktop);
                                break;
                            case RestoreOptions.MachinePaths.PathDocuments:
                                XmlElement keyDocuments = doc.CreateElement("PathDocuments");
                                keyDocuments.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyDocuments);
                                break;
                            case RestoreOptions.MachinePaths.PathMusic:
                                XmlElement keyMusic = doc.CreateElement("PathMusic");
                                keyMusic.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyMusic);
                                break;
                            case RestoreOptions.MachinePaths.PathPictures:
                                XmlElement keyPictures = doc.CreateElement("PathPictures");
                                keyPictures.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyPictures);
                                break;
                            case RestoreOptions.MachinePaths.PathProgFiles64:
                                XmlElement keyProgFiles64 = doc.CreateElement("PathProgFiles64");
                                keyProgFiles64.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyProgFiles64);
                                break;
                            case RestoreOptions.MachinePaths.PathProgFiles86:
                                XmlElement keyProgFiles86 = doc.CreateElement("PathProgFiles86");
                                keyProgFiles86.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyProgFiles86);
                                break;
                            case RestoreOptions.MachinePaths.PathProgramData:
                                XmlElement keyProgData = doc.CreateElement("PathProgramData");
                                keyProgData.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyProgData);
                                break;
                            case RestoreOptions.MachinePaths.PathVideos:
                                XmlElement keyVideos = doc.CreateElement("PathVideos");
                                keyVideos.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyVideos);
                                break;
                            case RestoreOptions.MachinePaths.PathWindows:
                                XmlElement keyWindows = doc.CreateElement("PathWindows");
                                keyWindows.InnerText = path.Value;
                                keyMachinePaths.AppendChild(keyWindows);
                                break;
                            default:
                                break;
                        }
                    }
                    parent.AppendChild(keyMachinePaths);

                    // JobInfo becomes the document root, and the document's InnerXml is the
                    // payload that gets encrypted.
                    doc.AppendChild(parent);
                    Settings.SaveSecureFile(restoreJobInfo, settings._MK, doc.InnerXml);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed creating Restoreinfo.xml, the job cannot be resumed");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Opens or creates the cold storage job database in the job folder. With forceNewJob an
        /// existing file is deleted first, so CreateDB starts empty. Otherwise an existing file is
        /// reused, and its rows can be replayed by the Read methods. The five row callbacks are
        /// attached before connecting. On an exception the initialised flag stays false, and the
        /// Read methods then return false without reading.
        /// </summary>
        public bool InitCSRestoreJob(bool forceNewJob = false)
        {
            Settings settings = Settings.GetInstance();
            
            if (!String.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                Directory.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
            }
            else
            {
                return false;
            }

            bool bSuccess = false;
            try
            {
                _csDBPath = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, Settings.DalvoniaCSRestoreDBName);
                bool bAlreadyExists = File.Exists(_csDBPath);
                if (bAlreadyExists)
                {
                    if (forceNewJob)
                    {
                        File.Delete(_csDBPath);
                        bAlreadyExists = false;
                    }
                }

                // create the DB manager instance
                _csDBManager = new CSDBManager(_csDBPath);
                // assign the callback functions for receiving the DB information in a chunked manner
                _csDBManager.FInfoCallback += DBFileInfoCallback;
                _csDBManager.DeltaInfCbk += DBDeltaInfoCallback;
                _csDBManager.FinishedInfoCbk += DBFinishedItemsCallback;
                _csDBManager.LastReadyItemsCbk += DBLastReadyItemsCallback;
                _csDBManager.ChunksInfCbk += ChunksItemsCallback;
                // CreateDB runs only for a new file; an existing database keeps its tables and
                // rows.
                if (!bAlreadyExists)
                {
                    _csDBManager.CreateDB();
                }

                _csDBManager.ConnectDB();
                bSuccess = true;
                _bIsCSDBInitialized = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed connecting to restore DB");
                CoreStaticMembers.ologger.LogException("Exception: ", ex);
                bSuccess = false;
            }
            
            return bSuccess;
        }

        /// <summary>
        /// Opens the job without forcing a new one when it is not yet initialised, then prepares
        /// the manager's writers. The null check covers InitCSRestoreJob returning before a manager
        /// was created, as when no job folder path is configured.
        /// </summary>
        public bool InitCSRestoreDBForWriting()
        {
            bool bSuccess = true;
            if (_csDBManager == null || _bIsCSDBInitialized == false)
                bSuccess = InitCSRestoreJob();

            if (_csDBManager == null) // in cases user deleted the restoreinfo file
                return false;

            if (bSuccess)
                bSuccess = _csDBManager.InitWriters();

            return bSuccess;
        }

        /// <summary>
        /// Commits what the manager has batched and passes bStartNew through; the chunk completion
        /// path uses the default true. Returns false only when there is no manager.
        /// </summary>
        public bool ForceCommitAllPendingTransactions(bool bStartNew = true)
        {
            if (_csDBManager != null)
            {
                _csDBManager.ForceCommitTransactions(bStartNew);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replays all file info rows through DBFileInfoCallback after resetting the processed
        /// counter. It has to run before the delta, chunk and last-ready reads, because their
        /// callbacks look items up in the restore list, and last-ready lookups also use the chunk
        /// map.
        /// </summary>
        public bool ReadFileInfoFromDB()
        {
            _nTotalFilesProcessed = 0;
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized == true)
            {
                bSuccess = _csDBManager.ReadFileInfo();
            }
            return bSuccess;
        }

        /// <summary>
        /// Requires an initialised job; otherwise returns false without reading.
        /// </summary>
        public bool ReadDeltaItemsFromDB()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized == true)
            {
                bSuccess = _csDBManager.ReadDeltaItems();
            }
            return bSuccess;
        }

        /// <summary>
        /// Builds the chunk offset map through ChunksItemsCallback; needs file info already loaded
        /// and has to run before ReadLastReadyItems.
        /// </summary>
        public bool ReadChunksItemsFromDB()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized == true)
            {
                bSuccess = _csDBManager.ReadChunksItems();
            }
            return bSuccess;
        }

        public bool ReadFinishedItemsFromDB()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized == true)
            {
                bSuccess = _csDBManager.ReadFinishedItems();
            }
            return bSuccess;
        }

        /// <summary>
        /// Fills PendingCSReadyIDs, and records unresolvable keys as failures, through
        /// DBLastReadyItemsCallback.
        /// </summary>
        public bool ReadLastReadyItems()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized == true)
            {
                bSuccess = _csDBManager.ReadLastReadyItems();
            }
            return bSuccess;
        }

        //lists
        public bool InsertFileInfoItemInDB(ulong key, RestoreFileInfoItem item)
        {
            // The Insert helpers check only that a manager exists, not the initialised flag,
            // return false when there is none, and otherwise pass the manager's result through.
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertFileInfo(key, item);
            }
            return bSuccess;
        }

        public bool InsertDeltaItemInDB(ulong key, DeltaItem item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertDeltaInfo(key, item);
            }
            return bSuccess;
        }

        public bool InsertFinishedItemInDB(ulong key, FinishedItems item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertFinishedItemInfo(key, item);
            }
            return bSuccess;
        }

        public bool InsertChunkItemInDB(ulong fileID, ulong offsetID, RestoreChunkInfo item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {                
                bSuccess = _csDBManager.InsertChunkItem(fileID, offsetID, item);
            }
            return bSuccess;
        }

        public bool InsertCSReadyItemInDB(ulong key)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertCSReadyItem(key);
            }
            return bSuccess;
        }

        /// <summary>
        /// Called from the chunk completion handler, so a resumed job no longer lists a finished
        /// offset as ready.
        /// </summary>
        public bool RemoveReadyCSItemFromDB(ulong key)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.RemoveCSReadyItem(key);
            }
            return bSuccess;
        }

        /// <summary>
        /// A manual-reset event: once AbortWorker sets it, it stays signalled, and nothing in this
        /// class resets it.
        /// </summary>
        ManualResetEvent _eventAbort;
        /// <summary>
        /// Signals abort, then blocks until the copy manager finishes, and only then deletes chunk
        /// temp files, so no copy is still writing a '.zlztmp' file while it is removed.
        /// </summary>
        public void AbortWorker()
        {
            _eventAbort.Set();
            _CopyManager.WaitForCopyToFinish();

            RemoveChunkTempFiles();
        }

        public bool IsWorkerAborted()
        {
            // WaitOne(0) polls without blocking and returns true once AbortWorker has run.
            return _eventAbort.WaitOne(0);
        }

        /// <summary>
        /// Empties the restore, delta, finished and chunk-map dictionaries, and disconnects the job
        /// database in cold storage mode. The queues, size counters, pending ready ids and the
        /// initialised flag keep their values.
        /// </summary>
        public void ClearWorker()
        {
            lock (_RestoreListLock)
            {
                _RestoreList.Clear();
            }
            lock (_DeltaListLock)
            {
                _DeltaList.Clear();
            }
            lock (_FinishedItemsLock)
            {
                _FinishedItems.Clear();
            }
            lock (_RestoreListLock)
            {
                _ChunksReferenceList.Clear();
            }
            if(bIsColdStorageRestore && _csDBManager != null)
                _csDBManager.DisconnectDB();
        }

        public ManualResetEvent GetAbortHandle()
        {
            return _eventAbort;
        }

        public bool IsProcessingFiles()
        {
            // Delegates to the copy manager's in-progress flag; false when there is no copy
            // manager.
            return _CopyManager != null && _CopyManager.IsProcessingFile;
        }

        #region Copy and delta queues
        
        /// <summary>
        /// One unit of copy work: a whole file, or, with IsRanged set, the byte range RangeStart to
        /// RangeEnd of the chunk identified by RangeOffsetId, together with its ChunkLocation.
        /// </summary>
        public struct CopyItem
        {
            public RestoreFileInfoItem RestoreItem;
            public bool IsRanged;
            public ulong RangeOffsetId;
            public ulong RangeStart;
            public ulong RangeEnd;
            public string ChunkLocation;

            /// <summary>
            /// new CopyItem() without an argument does not run this constructor; it yields the
            /// zeroed struct with a null RestoreItem, which AddItemToCopyQueue dereferences.
            /// Passing any bool, whose value is ignored, gives a blank RestoreItem and an empty
            /// ChunkLocation.
            /// </summary>
            public CopyItem(bool bInit = false)
            {
                RestoreItem = new RestoreFileInfoItem(false);
                RangeOffsetId = 0;
                RangeStart = 0;
                RangeEnd = 0;
                IsRanged = false;
                ChunkLocation = String.Empty;
            }
        }

        /// <summary>
        /// FIFO queue of pending copy work, guarded by _CopyQueueLock and filled through
        /// AddItemToCopyQueue.
        /// </summary>
        private Queue<CopyItem> _CopyQueue = new Queue<CopyItem>();
        /// <summary>
        /// FIFO queue of pending delta pairs with its own lock, so producers of copy and delta work
        /// do not block each other.
        /// </summary>
        private Queue<DeltaItem> _DeltaQueue = new Queue<DeltaItem>();
        private object _CopyQueueLock;
        private object _DeltaQueueLock;
        private object _ChunkReferenceLock;

        public int GetCopyQueueCount()
        {
            int x = 0;
            lock (_CopyQueueLock)
            {
                x = _CopyQueue.Count;
            }
            return x;
        }

        public int GetDeltaQueueCount()
        {
            int x = 0;
            lock (_DeltaQueueLock)
            {
                x = _DeltaQueue.Count;
            }
            return x;
        }

        /// <summary>
        /// Refuses an item whose RestoreItem has an empty FilePath and returns false; otherwise
        /// enqueues it at the tail and returns true.
        /// </summary>
        public bool AddItemToCopyQueue(CopyItem item)
        {
            if (String.IsNullOrEmpty(item.RestoreItem.FilePath))
            {
                return false;
            }

            lock (_CopyQueueLock)
            {
                _CopyQueue.Enqueue(item);
            }

            return true;
        }

        /// <summary>
        /// Refuses only a null pair; otherwise enqueues it at the tail.
        /// </summary>
        public bool AddItemToDeltaQueue(DeltaItem item)
        {
            if (item == null)
            {
                return false;
            }

            lock (_DeltaQueueLock)
            {
                _DeltaQueue.Enqueue(item);
            }

            return true;
        }

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException on an empty queue, so callers check
        /// GetCopyQueueCount first; the count and the dequeue take the lock separately.
        /// </summary>
        public CopyItem GetRestoreItemFromCopyQueue()
        {
            CopyItem item;
            lock (_CopyQueueLock)
            {
                item = _CopyQueue.Dequeue();
            }

            return item;
        }

        /// <summary>
        /// Same contract as the copy queue: check GetDeltaQueueCount before calling, because an
        /// empty queue makes Dequeue throw.
        /// </summary>
        public DeltaItem GetDeltaItemFromDeltaQueue()
        {
            DeltaItem item;

            lock (_DeltaQueueLock)
            {
                item = _DeltaQueue.Dequeue();
            }

            return item;
        }
        #endregion
        #region Status

        private object _ProgressStatusLock;

        /// <summary>
        /// Returns the oldest status entry without removing it, or an empty string when the list is
        /// empty.
        /// </summary>
        public string GetProgressStatusName()
        {
            lock (_ProgressStatusLock)
            {
                if (_StatusList.Count > 0)
                {
                    return _StatusList[0];
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public int GetProgressStatusCount()
        {
            int x = 0;
            lock (_ProgressStatusLock)
            {
                x = _StatusList.Count;
            }
            return x;
        }
        #endregion

        #region Main and Delta List

        /// <summary>
        /// RemoveChunkTempFiles takes _RestoreListLock through GetItemInRestoreListByID while
        /// holding _ChunkReferenceLock, so code that needs both locks takes them in that order.
        /// </summary>
        private object _RestoreListLock;
        private object _BlockLvelListLock;
        private object _DeltaListLock;

        /// <summary>
        /// Inserts or overwrites the record for key. Outside cold storage a record without FilePath
        /// is refused; in cold storage mode it is accepted. With bAddToCSDB true in cold storage
        /// mode the record is also written to the job database. Exceptions are logged and true is
        /// still returned, so true means not refused rather than stored.
        /// </summary>
        public bool AddOrUpdateItemInRestoreList(ulong key, RestoreFileInfoItem item, bool bAddToCSDB = true)
        {
            if (String.IsNullOrEmpty(item.FilePath) && !bIsColdStorageRestore)
            {
                return false;
            }

            try
            {
                lock (_RestoreListLock)
                {
                    _RestoreList[key] = item; // can use single statements of Add and Update
                }

                if (bIsColdStorageRestore)
                {
                    if (bAddToCSDB)
                        InsertFileInfoItemInDB(key, item);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
            return true;
        }

        /// <summary>
        /// Only a null pair is refused; the indexer overwrites an existing pair for the same source
        /// key. The database write runs after the lock is released, and only in cold storage mode
        /// with bWriteToDB set.
        /// </summary>
        public bool AddOrUpdateItemInDeltaList(ulong Sourcekey, DeltaItem item, bool bWriteToDB = true)
        {
            if (item == null)
            {
                return false;
            }

            try
            {
                lock (_DeltaListLock)
                {
                    _DeltaList[Sourcekey] = item;
                }
            }
            catch
            {
            }

            if (bIsColdStorageRestore)
            {
                if (bWriteToDB)
                    InsertDeltaItemInDB(Sourcekey, item);
            }

            return true;
        }

        /* Application/User input Operations */
        public long GetDeltaListSize()
        {
            long x = 0;
            lock (_DeltaListLock)
            {
                x = _DeltaList.Count;
            }
            return x;
        }

        /* returns the reference to the item with "SourceId" in the delta list*/
        public DeltaItem GetItemFromDeltaListByID(ulong SourceId)
        {
            // Unlike the restore list lookup, an unknown source id yields null here, so callers
            // null-check the result.
            DeltaItem item = null;
            lock (_DeltaListLock)
            {
                try
                {
                    if (_DeltaList.ContainsKey(SourceId))
                        _DeltaList.TryGetValue(SourceId, out item);
                }
                catch
                {
                }
            }
            //will return null if the key was not found
            return item;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so reading or enumerating it bypasses
        /// _RestoreListLock; GetRestoreListKeys gives a snapshot instead.
        /// </summary>
        public Dictionary<ulong, RestoreFileInfoItem> GetRestoreList()
        {
            return _RestoreList;
        }

        /* returns the reference to the item with "FileId" in the restore list*/
        public RestoreFileInfoItem GetItemInRestoreListByID(ulong fileID)
        {
            // Starts as a new blank record so an unknown id still returns a non-null object;
            // callers in this class detect a miss by testing FilePath rather than null.
            RestoreFileInfoItem item = new RestoreFileInfoItem(false);
            lock (_RestoreListLock)
            {
                try
                {
                    if (_RestoreList.ContainsKey(fileID))
                        _RestoreList.TryGetValue(fileID, out item);
                }
                catch
                {
                }
            }
            return item;
        }

        //returns the size of the restore list in logic -- not memory
        public long GetRestoreListSize()
        {
            long x = 0;
            lock (_RestoreListLock)
            {
                x = _RestoreList.Count;
            }
            return x;
        }

        public List<ulong> GetRestoreListKeys()
        {
            // return a copy of the keys array
            List<ulong> keys;
            lock (_RestoreListLock)
            {
                // The key snapshot is copied under the lock, so callers can iterate it while the
                // list changes.
                keys = new List<ulong>(_RestoreList.Keys);
            }
            return keys;
        }

        public List<ulong> GetFinishedItemsKeys()
        {
            // return a copy of the keys array
            List<ulong> keys;
            lock (_FinishedItemsLock)
            {
                keys = new List<ulong>(_FinishedItems.Keys);
            }
            return keys;
        }
        #endregion

        /* Chunks Reference List */
        //maps an offset ID to a downloaded file
        public void AddChunkReference(ulong offsetId, ulong fileId)
        {
            // Dictionary.Add throws on a duplicate offset and the catch swallows that, so the
            // first file mapped to an offset keeps it.
            lock (_ChunkReferenceLock)
            {
                try
                {
                    _ChunksReferenceList.Add(offsetId, fileId);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Deletes '.zlztmp' temp files for items that have chunk references, holding
        /// _ChunkReferenceLock for the whole sweep. Only items whose RestoreLocation is still empty
        /// and whose destination can be built are touched; items that already have a location are
        /// left to ClearChunkCache.
        /// </summary>
        public void RemoveChunkTempFiles()
        {
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files Begin");

            lock (_ChunkReferenceLock)
            {
                foreach (var chunk in _ChunksReferenceList)
                {
                    try
                    {
                        ulong itemKey = chunk.Value;
                        RestoreFileInfoItem item = GetItemInRestoreListByID(itemKey);
                        if (item != null)
                        {
                            string dest = item.RestoreLocation;
                            if (String.IsNullOrEmpty(dest) && VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, this.Options))
                            {
                                string filename = item.RestoreLocation + ".zlztmp";

                                // Retries without pausing: nTrials is 1 after the first delete,
                                // and the loop stops once the file is gone or after the sixth
                                // delete, when nTrials reaches 6.
                                int nTrials = 0;
                                do
                                {
                                    CoreStaticMembers.ologger.LogToFile("Deleting file: " + filename);
                                    System.IO.File.Delete(filename);
                                    nTrials++;
                                } while (System.IO.File.Exists(filename) && nTrials <= 5);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue; // try to remove as many items as possible
                    }              
                }
            }

            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files End");
        }

        /// <summary>
        /// Returns 0 for an unknown offset, and callers such as DBLastReadyItemsCallback and
        /// UpdateChunkInfo treat 0 as no mapping.
        /// </summary>
        public ulong GetFileIdFromOffset(ulong offSetID)
        {
            lock (_ChunkReferenceLock)
            {
                try
                {
                    if (_ChunksReferenceList.ContainsKey(offSetID))
                    {
                        ulong val = 0;
                        _ChunksReferenceList.TryGetValue(offSetID, out val);
                        return val;
                    }
                }
                catch
                {
                }

                return 0UL;
            }
        }

        /// <summary>
        /// Marks one chunk finished in its file's chunk info, optionally clearing its download URL
        /// and temp location. It then writes the chunk row and the file record to the job database
        /// and commits. The offset must be in the chunk map, and its file must be in the restore
        /// list with a FilePath; otherwise only an error is logged.
        /// </summary>
        public void UpdateChunkInfo(ulong offsetId, bool bResetValues = false)
        {
            bool bUpdated = false;

            ulong fileID = GetFileIdFromOffset(offsetId);
            if (fileID > 0)
            {
                RestoreFileInfoItem fileItem = GetItemInRestoreListByID(fileID);
                if (fileItem != null && !String.IsNullOrEmpty(fileItem.FilePath))
                {
                    RestoreChunkInfo chunk = fileItem.GetChunkInfoFromId(offsetId);
                    if (chunk.IsValid)
                    {
                        chunk.IsFinished = true;

                        if (bResetValues)
                        {
                            chunk.DownloadURL = null;
                            chunk.TempCacheLocation = null;
                        }

                        // The changed chunk is stored back on the file record through
                        // AddOrUpdateChunkInfo before both are persisted, so the record carries
                        // the update.
                        fileItem.AddOrUpdateChunkInfo(offsetId, chunk);

                        InsertChunkItemInDB(fileID, offsetId, chunk);

                        // bAddToCSDB defaults to true here, so in cold storage mode the file info
                        // row is rewritten as well.
                        AddOrUpdateItemInRestoreList(fileID, fileItem);
                        ForceCommitAllPendingTransactions();

                        bUpdated = true;
                    }
                }
            }

            if (!bUpdated)
                CoreStaticMembers.ologger.LogError(string.Format("Could not find offsetID {0} in array", offsetId));
        }

        /* Finished Items Dictionary */
        private object _FinishedItemsLock;

        /// <summary>
        /// The database write runs inside the lock and whether or not the in-memory Add succeeded;
        /// on a duplicate key the first in-memory entry stays.
        /// </summary>
        public void AddFileToFinishedList(ulong key, FinishedItems item, bool bWriteToDB = true)
        {
            lock (_FinishedItemsLock)
            {
                try
                {
                    _FinishedItems.Add(key, item);
                }
                catch
                {
                }

                if (bIsColdStorageRestore)
                {
                    if (bWriteToDB)
                        InsertFinishedItemInDB(key, item);
                }
            }
        }

        /// <summary>
        /// True for any recorded outcome, failed or successful; GetRestoreError or
        /// GetFinishedItemById tell the two apart.
        /// </summary>
        public bool IsItemRestoreFinished(ulong fileID)
        {
            bool bresult = false;
            lock (_FinishedItemsLock)
            {
                bresult = _FinishedItems.ContainsKey(fileID);
            }
            return bresult;
        }

        public FinishedItems GetFinishedItemById(ulong fileId)
        {
            FinishedItems result = null;
            lock (_FinishedItemsLock)
            {
                try
                {
                    if (_FinishedItems.ContainsKey(fileId))
                    {
                        _FinishedItems.TryGetValue(fileId, out result);
                    }
                }
                catch
                {
                }
            }
            return result;
        }


        /// <summary>
        /// An unknown id and a stored null both map to RESTORE_ERROR_FILE_DOES_NOT_EXIST, so that
        /// code also covers items not yet processed.
        /// </summary>
        public RESTORE_ERROR GetRestoreError(ulong fileID)
        {
            FinishedItems item;

            lock (_FinishedItemsLock)
            {
                if (_FinishedItems.ContainsKey(fileID))
                {
                    _FinishedItems.TryGetValue(fileID, out item);
                    if (item == null)
                    {
                        return RESTORE_ERROR.RESTORE_ERROR_FILE_DOES_NOT_EXIST;
                    }
                    return item.ErrorCode;
                }
                else
                {
                    return RESTORE_ERROR.RESTORE_ERROR_FILE_DOES_NOT_EXIST; // havent checked yet?
                }
            }
        }
        public long GetFinishedItemsCount()
        {
            long result = 0;
            lock (_FinishedItemsLock)
            {
                result = _FinishedItems.Count;
            }
            return result;
        }
        /* Machine information -- used when invoking web service */
        public void SetMachineInfo(MachineInfo info)
        {
            // Stores the reference as given; CreateCSRestoreJobXml reads it, and GetMachineInfo
            // hands the same reference back.
            _machineInfo = info;
        }

        public MachineInfo GetMachineInfo()
        {
            return _machineInfo;
        }

        /// <summary>
        /// Maps a source path into the hybrid copy folder. Colons are removed, doubled separators
        /// are collapsed and leading separators trimmed, so C:\Users\a\f.txt becomes
        /// C\Users\a\f.txt under sHybridLocation. A block file that is not a block source then gets
        /// .zxd, and a compressed file gets .zip, in that order.
        /// </summary>
        public string GetHybridPath(RestoreFileInfoItem item)
        {
            string localPath = item.FilePath.Replace(":", "");
            localPath = localPath.Replace(@"\\", @"\");
            localPath = localPath.Replace(@"//", "/");

            localPath = localPath.TrimStart(new char[] { '\\' });
            localPath = localPath.TrimStart(new char[] { '/' });

            //add Hybrid+ path to item local path and get the destination
            string destination = Options.sHybridLocation;
            string result = Path.Combine(destination, localPath);

            if (item.IsBlockFile && !item.IsBlockSource)
            {
                result += ".zxd";
            }

            if (item.IsFileCompressed)
            {
                result += ".zip";
            }

            // When the file is missing, parent folders of the hybrid location are tried in turn.
            // From D:\Backup\Hybrid the next try is D:\Backup\C\Users\a\f.txt. D:\Backup has its
            // last backslash at index 2, so the search stops there without trying the drive root.
            // Only backslashes are searched, so a location with none stops at once.
            while (!File.Exists(result))
            {
                // test the one directory outside the hybrid path selected path
                destination = destination.TrimEnd(new char[] { '\\', '/' });
                int index = destination.LastIndexOf("\\");
                if (index <= 2) // can be the drive letter or empty -- break in both cases
                    break;

                destination = destination.Remove(index);
                result = Path.Combine(destination, localPath);

                if (item.IsBlockFile && !item.IsBlockSource)
                    result += ".zxd";

                if (item.IsFileCompressed)
                    result += ".zip";

                if (File.Exists(result))
                {
                    // if it exists, programmatically change the selected path in settings
                    CoreStaticMembers.ologger.LogToFile(
                        String.Format("Hybrid+ location changed from \"{0}\" to \"{1}\"",
                            Options.sHybridLocation, destination));

                    // Moves Options.sHybridLocation to the folder that worked, so later lookups
                    // start there, and the loop then ends because the result exists. When nothing
                    // is found, the last path tried is returned and it does not exist.
                    Options.sHybridLocation = destination; 
                }
            }

            return result;
        }
        #region Size Updates

        /// <summary>
        /// For each pair whose block record is still listed, the block's full size in both totals
        /// is swapped for the absolute difference between block and source sizes. Every pair then
        /// adds 10 percent of the combined flat size. Example: with a 1000-byte source and a
        /// 1200-byte block, the copy total loses 1200, gains 200 and then gains 220.
        /// </summary>
        private void UpdateRestoreSize()
        {
            //only consider the ones that will be downloaded OR are on the hybrid cloud and are not natively on the host machine

            List<ulong> keyList = new List<ulong>(_DeltaList.Keys);

            // Iterates a snapshot of the delta keys; each lookup goes through
            // GetItemFromDeltaListByID and so takes the delta lock.
            foreach (ulong key in keyList)
            {
                DeltaItem item = GetItemFromDeltaListByID(key);

                ulong ndiff = (ulong)(item.BLockItem.FileSizeFlat > (item.BlockSourceItem.FileSizeFlat) ?
                     item.BLockItem.FileSizeFlat - item.BlockSourceItem.FileSizeFlat : item.BlockSourceItem.FileSizeFlat - item.BLockItem.FileSizeFlat);

                ulong ndiff_comp = (ulong)(item.BLockItem.FileSizeCompressed > (item.BlockSourceItem.FileSizeCompressed) ?
                    item.BLockItem.FileSizeCompressed - item.BlockSourceItem.FileSizeCompressed : item.BlockSourceItem.FileSizeCompressed - item.BLockItem.FileSizeCompressed);

                // A block record's id is the hash of its source id's decimal text, the same
                // derivation FilterDeltaList uses when it removes pairs.
                ulong deltaKey = HashGenerator.uComputeHashForString(key.ToString());
                RestoreFileInfoItem itemEx = GetItemInRestoreListByID(deltaKey);
                if (itemEx != null && !String.IsNullOrEmpty(itemEx.FilePath))
                {
                    nTotalCopySize -= item.BLockItem.FileSizeFlat; // item has only delta option, remove the full size and add the deltaSize
                    nTotalCopySize += ndiff;

                    nTotalDownloadSize -= item.BLockItem.FileSizeCompressed;
                    nTotalDownloadSize += ndiff_comp;
                }

                // xdelta must also be taken into account, we need a rough estimation of delta generation cost
                // it is about ~10% of delta file size for normal xdelta operations and ~0.1% for vcdiff decoding (mostly memcopy operations)
                ulong bytesOnDisk = item.BlockSourceItem.FileSizeFlat + item.BLockItem.FileSizeFlat;
                nTotalCopySize += (ulong)(bytesOnDisk * .1);
            }
        }
        #endregion
        #region Compacting the restore list (improvements)

        /// <summary>
        /// Prunes the delta list per source key in three cases. A missing or algorithm-mismatched
        /// source removes the pair and the block record and subtracts the block size. A source
        /// without a block loses its delta flags and is restored as a plain file. Under
        /// RO_DONT_REPLACE or RO_DEFAULT, a block file that needs no download removes the pair.
        /// Surviving sources take the block's restore location, and UpdateRestoreSize then corrects
        /// the totals over what remains.
        /// </summary>
        public void FilterDeltaList(bool bContinueCSRestore = false)
        {
            // we want to restore BLockFiles only if the source file is in the restore list and has a valid info
            // Also we do not want to restore delta files when the overwrite options is set to dont overwrite
            // if the delta file needs to be restored and this condition holds:

            List<ulong> keyList = new List<ulong>(_DeltaList.Keys);
            // Iterates a copied key list, which is what allows entries to be removed from
            // _DeltaList inside the loop.
            foreach (ulong key in keyList)
            {
                DeltaItem item = GetItemFromDeltaListByID(key);

                #region Delta and Source does not match case

                // Pairs count as matching unless a block exists and the RSyncDelta flag differs
                // between source and block, which is taken to mean the two sides used different
                // delta algorithms.
                bool bDeltaAndSourceMatch = true;
                if (item.HasBlockItem)
                {
                    bool bIsSourceDelta = (item.BlockSourceItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta;
                    bool bIsBlockSourceDelta = (item.BLockItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta;

                    bDeltaAndSourceMatch = bIsSourceDelta == bIsBlockSourceDelta;
                }

                if (String.IsNullOrEmpty(item.BlockSourceItem.FilePath) || !bDeltaAndSourceMatch)
                {
                    //source file has been deleted fully and cannot be restored
                    //we should remove the item and its block file from the related lists and adjust the restore size
                    try
                    {
                        // Removes the source record under its own id and, next, the block record
                        // under the derived hash key, so neither side is restored.
                        _RestoreList.Remove(key);
                    }
                    catch { }

                    ulong deltaKey = HashGenerator.uComputeHashForString(key.ToString());
                    try
                    {
                        _RestoreList.Remove(deltaKey);
                    }
                    catch { }


                    try
                    {
                        _DeltaList.Remove(key);
                    }
                    catch { }

                    // On a mismatch the block size is subtracted even when the block's path is
                    // empty; otherwise it is subtracted only for a block that still has a path.
                    if (!String.IsNullOrEmpty(item.BLockItem.FilePath) || !bDeltaAndSourceMatch)
                    {
                        //if the delta file has also been deleted, do not remove its size from restore size counter

                        //adjust restore size

                        nTotalCopySize -= item.BLockItem.FileSizeFlat; // item has only delta option, remove the full size and add the deltaSize
                        nTotalDownloadSize -= item.BLockItem.FileSizeCompressed;

                        if (!bDeltaAndSourceMatch)
                        {
                            CoreStaticMembers.ologger.LogToFile("Source and delta differ in Delta algorithm used: " + item.BLockItem.FilePath, LogActionStatus.Failure, LogActionType.FileOperation);
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Server returned a block file without its source -- skipping file: " + item.BLockItem.FilePath, LogActionStatus.Failure, LogActionType.FileOperation);
                        }
                    }
                }
                else
                #endregion
                {
                    // Source present without a block: the pair is dropped, and the source's
                    // RSyncDelta and BlockSource flags are cleared and saved, which in cold
                    // storage mode also rewrites its database row.
                    if (!item.HasBlockItem)
                    {
                        /*
                        Remove the related block item in this case
                        */
                        //we have a source file, but no delta, this should not happen in any normal case
                        //seems to be a synchro error!! -- remove the delta file
                        _DeltaList.Remove(key);
                        RestoreFileInfoItem noDeltaItem = GetItemInRestoreListByID(key);
                        if (noDeltaItem != null && !String.IsNullOrEmpty(noDeltaItem.FilePath))
                        {
                            //remove both delta and block source flags
                            noDeltaItem.Flags &= ~FileFlags.FlagsNumbers.RSyncDelta; //deprecte the changes
                            noDeltaItem.Flags &= ~FileFlags.FlagsNumbers.BlockSource;

                            // commit changes
                            AddOrUpdateItemInRestoreList(key, noDeltaItem);
                        }
                    }
                    else
                    {
                       // A block file is dropped only under these two replace options, and only
                       // when IsNeedDownloadItem, judging the block record against Options, says
                       // it does not have to be downloaded.
                       if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE 
                            || Options.RO == RestoreOptions.ReplaceOptions.RO_DEFAULT)
                        {
                            bool tmp = false; // unused
                            var restoreVerifyer = new Dalvonia.RestoreManager.VerifyRestoreRequirements();
                            if (!restoreVerifyer.IsNeedDownloadItem(ref item.BLockItem, Options, ref tmp))
                            {
                                //the delta file does not need to be downloaded
                                //remove it from restore lists

                                try
                                {
                                    _RestoreList.Remove(key);
                                }
                                catch { }

                                ulong deltaKey = HashGenerator.uComputeHashForString(key.ToString());
                                try
                                {
                                    _RestoreList.Remove(deltaKey);
                                }
                                catch { }

                                try
                                {
                                    _DeltaList.Remove(key);
                                }
                                catch { }
                            }
                        }
                    }

                    //copy the restore designation to delta source item
                    if (!String.IsNullOrEmpty(item.BLockItem.FilePath) && !String.IsNullOrEmpty(item.BLockItem.RestoreLocation))
                    {
                        // Runs for every pair with a source path, including one just removed by
                        // the replace-option check, so the source record is restored where the
                        // block file would have gone.
                        item.BlockSourceItem.RestoreLocation = item.BLockItem.RestoreLocation;
                    }
                }
            }

            //adjust restore size list
            UpdateRestoreSize();
        }

        #endregion

        /// <summary>
        /// Result of the download checks. The later names are aliases that share the first seven
        /// values, so a switch can hold only one case per value, and ToString on a shared value may
        /// return either name.
        /// </summary>
        public enum DownloadVerificationError
        {
            Success,
            AccessDenied,
            ItemCorrupted,
            NoNeedToDownload,
            FILE_UNAVAILABLE,
            Download_Verify_Unsupported,
            PositionMarkerFailure,
            SUCCESS = Success,
            NoError = Success,
            Download_Verify_Ok = Success,
            Download_Verify_Access_Denied = AccessDenied,
            DestPermissionDenied = AccessDenied,
            FILE_CORRUPT = ItemCorrupted,
            FileCorrupted = ItemCorrupted,
            Download_Verify_Already_Exist = NoNeedToDownload
        }

        /// <summary>
        /// Pairs a restore list key and record with the check result that kept the record from
        /// being restored; a new instance starts with key 0 and Success.
        /// </summary>
        public class NonRestorableItems
        {
            public ulong ListKey;
            public RestoreFileInfoItem Item;
            public DownloadVerificationError PreRestoreErr;

            public NonRestorableItems()
            {
                ListKey = 0;
                PreRestoreErr = DownloadVerificationError.Success;
            }
        }

        /// <summary>
        /// Links a source record (BlockSourceItem) with its block file record (BLockItem), keyed in
        /// the delta list by the source id; both start as blank records, so their fields can be
        /// read before being assigned.
        /// </summary>
        public class DeltaItem
        {
            private bool _bHasBlock;
            public bool bIsLinkedItemRestoredSuccessfully;
            public bool IsAnyItemFinished;

            public bool HasBlockItem
            {
                get { return _bHasBlock; }
                set { _bHasBlock = value; }
            }

            public RestoreFileInfoItem BlockSourceItem = new RestoreFileInfoItem(false);
            public RestoreFileInfoItem BLockItem = new RestoreFileInfoItem(false);
        }

        /// <summary>
        /// Outcome of one item. Replay and DBLastReadyItemsCallback file it under ItemPathHash,
        /// which for the latter is the file id.
        /// </summary>
        public class FinishedItems
        {
            public ulong ItemPathHash;
            public string ItemPath;
            public bool IsSuccess;
            public RESTORE_ERROR ErrorCode;
        }

        /// <summary>
        /// Holds a download URL, its destination path, the file id and the size.
        /// </summary>
        public class DownloadFileInfo
        {
            public string sURL;
            public string sDownloadDestination;
            public ulong fileID;
            public ulong size;
        }

        /// <summary>
        /// Single verifier instance, reused by every VerifyFileDownload call.
        /// </summary>
        private VerifyRestoreRequirements _verify = new VerifyRestoreRequirements();
        /* Verifications requirements to check out whether the item is downloadable or restorable */
        public DownloadVerificationError VerifyFileDownload(ref RestoreFileInfoItem item, bool bSkipCacheCheck = false)
        {
            // An empty FilePath reports ItemCorrupted without consulting the verifier. Otherwise
            // IsNeedDownloadItem decides: a not-needed answer becomes AccessDenied when it also
            // set the skippable flag, else NoNeedToDownload. bSkipCacheCheck is passed through
            // unchanged.
            DownloadVerificationError bResult = DownloadVerificationError.Success;

            if (String.IsNullOrEmpty(item.FilePath))
            {
                CoreStaticMembers.ologger.LogToFile("Item is not assigned in restore list, skip");
                bResult = DownloadVerificationError.ItemCorrupted;
                return bResult;
            }

            bool bSkippable = false;
            bool isNeed = _verify.IsNeedDownloadItem(ref item, Options, ref bSkippable, bSkipCacheCheck);
            if (!isNeed)
            {
                bResult = bSkippable ? DownloadVerificationError.AccessDenied : DownloadVerificationError.NoNeedToDownload;
            }

            return bResult;
        }
        /* Using HybridLocation gets the exact path to the hybrid source file considering the version type */
        public DownloadVerificationError VerifyHybridLocation(ref RestoreFileInfoItem item)
        {
            // Success here means download as normal. The hybrid copy is consulted only when hybrid
            // restore is on, a hybrid folder is set and this is not a version restore.
            // GetHybridPath may move Options.sHybridLocation to a parent folder as a side effect.
            if (!Options.sRestoreHybrid || String.IsNullOrEmpty(Options.sHybridLocation) || IsVersionRestore)
                return DownloadVerificationError.Success;

            // look into the hybrid path
            string hybridLocation = GetHybridPath(item);
            if (!File.Exists(hybridLocation))
                return DownloadVerificationError.Success;

            // entire file was found -- now check the date and delta spcecific status
            FileInfo fiEx = new FileInfo(hybridLocation);

            // The hybrid copy counts as current when its last write time is within 60 seconds of
            // the recorded ModDate in either direction: 30 seconds apart gives NoNeedToDownload,
            // 90 seconds apart gives Success. FileInfo.LastWriteTime is local time, so the
            // comparison assumes ModDate is local as well.
            if (Math.Abs((fiEx.LastWriteTime - item.ModDate).TotalSeconds) <= 60)
            {
                return DownloadVerificationError.NoNeedToDownload; // no need to restore this item
            }

            return DownloadVerificationError.Success;
        }
    }
}
