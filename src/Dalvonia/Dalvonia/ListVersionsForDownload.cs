/*
 * Collects, from the online service, the list of stored file versions to restore and fills a
 * RestoreWorkers object with them. GetVersionsList splits the requested entries into folders and
 * plain files and sends them in batches (20 folders, or _Limit files, per request) through
 * oBririRo. It then polls _batchCompleteEvent every 500 ms while also watching for an abort.
 * oBririRo_MetaFunctionCompleteEvent parses each File node of a reply, filters by date range,
 * deletion flag and existing entries, and adds items to the worker's restore and delta lists. It
 * then either asks for the next page by incrementing _Index or sets the batch event. Failures go
 * through RetryRequest, which resends up to three times before recording the error and releasing
 * the waiting loop; a cold storage restore ends with a start request that carries the job ID and
 * the skipped file IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using LanreNor;

using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>
    /// The base request override does nothing; work starts only through GetVersionsList, and
    /// SetSettings must be called before it so that the send methods do not throw.
    /// </summary>
    public class ListVersionsForDownload : OnlineHandlerBase
    {
        #region members

        /// <summary>
        /// Used twice: as the file batch size in GetVersionsList and as the Limit element of
        /// non-cold-storage list requests.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// Only the Limit element of cold storage list requests uses this value; the batch split in
        /// GetVersionsList always uses _Limit.
        /// </summary>
        private const long _LimitCS = 2000;

        /// <summary>
        /// Page number sent in the Index element. It goes up by one when a reply says IsThereMore
        /// and goes back to 0 after each batch; plain file hashes are written only while it is 0.
        /// </summary>
        private long _Index;

        /// <summary>
        /// Machine of the current GetVersionsList call; RetryRequest and the paging step resend
        /// only while this is not null.
        /// </summary>
        private MachineInfo        _info;
        /// <summary>
        /// Entries of the batch being requested, keyed by path, with true for a folder; read by
        /// xDocCreateListFilesDownloadActionXML when it builds each request.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest;

        /// <summary>
        /// Starts at MinValue so that the first parsed file always raises a progress event.
        /// </summary>
        private System.DateTime _LastSentProgressDate = DateTime.MinValue;
        /// <summary>
        /// Progress events during parsing come at most once per 100 ms, plus one after every reply.
        /// </summary>
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);
        /// <summary>
        /// Counts File nodes that get past every skip in the reply handler, summed over all pages
        /// and batches of one GetVersionsList call.
        /// </summary>
        private long _nTotalFilesProcessed;

        /// <summary>
        /// Target that receives the restore and delta list items, totals and cold storage job ID;
        /// its settings also choose the cold storage paths.
        /// </summary>
        private RestoreWorkers _RestoreWorker;

        /// <summary>
        /// Manual-reset event set by AbortPopulation; it stays signalled unless reset, so every
        /// later wait check sees it.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Handshake between the thread in GetVersionsList and the reply callbacks: reset before
        /// each request and set when a batch finishes, finally fails or is aborted.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();

        private Settings thisSettings;
        public bool ForceResetCSJobs = false;
        /// <summary>
        /// Cold storage file IDs the client rejects; each request joins them with '|' into its Skip
        /// element.
        /// </summary>
        private List<string> _filesToAbort;

        /// <summary>
        /// Remembers the kind of the current batch so that retries and follow-up pages resend with
        /// the same folder flag.
        /// </summary>
        private bool _isFolder = false;
        /// <summary>
        /// Outcome of the last batch, written by the callbacks and read by GetVersionsList after
        /// each wait loop.
        /// </summary>
        private bool _bLastResultSuccess = true;
        
        #endregion members


        #region external objects

        public void SetSettings(Settings settings)
        {
            // The settings XML is built from this only on the first send and is then cached in
            // _settingsDoc.
            thisSettings = settings;
        }

        /// <summary>
        /// Stores a copy of the list; a null argument keeps whatever list is already held.
        /// </summary>
        public void SetAbortList(List<string> abortList)
        {
            if (abortList == null)
                return;
            _filesToAbort = new List<string>();
            _filesToAbort.AddRange(abortList);
        }

        /// <summary>
        /// GetVersionsList sees the signal within one 500 ms poll, and the reply handler checks it
        /// after each parsed page.
        /// </summary>
        public void AbortPopulation()
        {
            if (_abortEvent != null)
                _abortEvent.Set();
        }

        #endregion external objects


        #region events

        //OnlineHandlerBase
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError          OnlineHandlerErrorEvent;

        //ListVersionsForDownload
        public event ListDownloadFilesCompleteDelegate   eventDownloadListFilesComplete;   
        public event ListDownloadFilesProgressDelegate   eventDownloadListFilesProgress;   
        public event ListDownloadFilesErrorDelegate      eventDownloadListFilesError;
        
        public delegate void ListDownloadFilesCompleteDelegate(DalvoniaErrorCodes code, RestoreWorkers worker);
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);
        public delegate void ListDownloadFilesErrorDelegate(DalvoniaErrorCodes code);

        //private
        private delegate void SendRequestDel(MachineInfo info, bool isFolder);
        /// <summary>
        /// Sender used for retries and follow-up pages. It is started with BeginInvoke, so the
        /// callback that triggers it returns at once, and it is switched to
        /// vSendStartHandlerRequest for the cold storage start phase.
        /// </summary>
        private event SendRequestDel _delSendReq;
        /// <summary>
        /// Built once, from thisSettings, by the first send and reused as the first document of
        /// every request.
        /// </summary>
        private XmlDocument _settingsDoc;
        /// <summary>
        /// Two documents per request: the settings first, then the action document.
        /// </summary>
        private XmlDocument[] _ActionsDocs;

        #endregion events

        public ListVersionsForDownload() : base()
        {
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Does nothing; requests go through vSendOnlineHandlerRequestWithType, which also needs
        /// the folder flag.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            return;
        }

        /// <summary>
        /// Builds the list request from the current _Index, _ListfilesRequest and _filesToAbort,
        /// then hands it to oBririRo. The reply comes back through MetaFunctionCompleteEvent or
        /// ErrorOccurred, not through a return value.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");
            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[] { _settingsDoc, xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder) };
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Same flow as vSendOnlineHandlerRequestWithType, but the action document is the cold
        /// storage start request built from the worker's job ID and skip list.
        /// </summary>
        public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");
            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[] { _settingsDoc, xDocCreateColdStorageStartXML(oMachineInfo, isFolder) };
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Blocks the calling thread until every batch has finished, a batch has finally failed, or
        /// an abort is seen. Invalid arguments go to the error handler and through RetryRequest
        /// instead of raising eventDownloadListFilesError directly.
        /// </summary>
        public void GetVersionsList(MachineInfo Info, Dictionary<string, bool> files, RestoreWorkers worker)
        {
            if (files == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.InvalidParameters, "Invalid argument specified to download");
                return;
            }
            if (files.Count == 0)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.InvalidParameters, "Invalid argument specified to download");
                return;
            }
            if (worker == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.InvalidParameters, "Invalid argument specified to download");
                return;
            }
            if (Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.InvalidParameters, "Invalid argument specified to download");
                return;
            }

            // Resets per-call state so that a second call on the same instance starts from page 0
            // with a fresh retry count.
            _Files.Clear();
            _info = Info;
            _Index = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            _bLastResultSuccess = true;
            _lastErrorCode = DalvoniaErrorCodes.Success;
            _nRetries = 0;

            _RestoreWorker = worker;

            _ListfilesRequest = new Dictionary<string, bool>();

            // Removing each handler before adding it keeps a single subscription on oBririRo
            // across repeated calls.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            // The cold storage start handlers from an earlier run are detached so that list
            // replies are not also handled as start replies.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_CSStartSuccess;
            oBririRo.ErrorOccurred -= oBririRo_CSStrartError;
            // Plain assignment, so it replaces any sender left from a cold storage start phase.
            _delSendReq = vSendOnlineHandlerRequestWithType;


            // The request builders and ClearAbortList use _filesToAbort without a null check in
            // cold storage mode, so it has to exist before the first request.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                if(_filesToAbort == null)
                    _filesToAbort = new List<string>();
            }

            Dictionary<string, bool> folders = new Dictionary<string, bool>();
            Dictionary<string, bool> filesenu = new Dictionary<string, bool>();

            // A true value marks a folder, and folders are requested before any plain file.
            foreach (var item in files)
            {
                if (item.Value)
                    folders[item.Key] = item.Value;
                else
                    filesenu[item.Key] = item.Value;
            }
            // Folders go out 20 per request; for example, 45 folders send requests at i = 20, 40
            // and 45.
            int i = 0;
            foreach (var item in folders)
            {
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    return;
                }
                ++i;
                _ListfilesRequest[item.Key] = item.Value;
                if ((i % 20 == 0) || (i == folders.Keys.Count))
                {
                    _isFolder = true;
                    _batchCompleteEvent.Reset();
                    // The request is only queued here; the reply handler sets _batchCompleteEvent
                    // once every page of this batch has been parsed.
                    vSendOnlineHandlerRequestWithType(Info, true);
                    // Polling with a zero timeout lets an abort end the wait within 500 ms rather
                    // than blocking until the server replies.
                    while (!_batchCompleteEvent.WaitOne(0))
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        Thread.Sleep(500);
                    }
                    // A batch that still fails after its retries ends the whole listing with the
                    // recorded error code.
                    if (!_bLastResultSuccess)
                    {
                        eventDownloadListFilesError(_lastErrorCode);
                        return;
                    }
                    // Emptied for the next batch, whose first request again starts at page 0.
                    _ListfilesRequest.Clear();
                    _Index = 0;
                }
            }
            // Plain files are requested only when every folder batch succeeded.
            if (_bLastResultSuccess)
            {
                _ListfilesRequest.Clear();
                i = 0;
                foreach (var item in filesenu)
                {
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }
                    i++;
                    _ListfilesRequest.Add(item.Key, item.Value);
                    // Files go out _Limit per request; for example, 4500 files send requests at i
                    // = 2000, 4000 and 4500.
                    if ((i % _Limit == 0) || (i == filesenu.Keys.Count))
                    {
                        _isFolder = false;
                        _batchCompleteEvent.Reset();
                        vSendOnlineHandlerRequestWithType(Info, false);

                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }
                            Thread.Sleep(500);
                        }
                        if (!_bLastResultSuccess)
                        {
                            eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }
                        _ListfilesRequest.Clear();
                        _Index = 0;
                    }
                }
            }
            #region csstore removal
            // Cold storage needs one more round trip after listing, to start the restore job with
            // the final skip list.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                // A new manager instance carries only the start handlers, so the list reply
                // handler is not run on the start reply.
                oBririRo = new BririRo.DalvoniaOnlineManager();
                oBririRo.MetaFunctionCompleteEvent += oBririRo_CSStartSuccess;
                oBririRo.ErrorOccurred += oBririRo_CSStrartError;
                // After this swap, RetryRequest resends the start request instead of a list
                // request.
                _delSendReq -= vSendOnlineHandlerRequestWithType;
                _delSendReq += vSendStartHandlerRequest;
                _batchCompleteEvent.Reset();
                vSendStartHandlerRequest(Info, ((filesenu.Count == 0)));
                while (!_batchCompleteEvent.WaitOne(0))
                {
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }
                    Thread.Sleep(500);
                }
                if (!_bLastResultSuccess)
                {
                    eventDownloadListFilesError(_lastErrorCode);
                    return;
                }
            }
            #endregion
            // Reached only when no batch ended in failure and no abort was seen; the worker now
            // holds the collected items.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
        }

        /// <summary>
        /// Server and transport errors are not reported at once; they go through the retry logic.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorcode, string errorMessage)
        {
            RetryRequest(errorcode);
        }

        /// <summary>
        /// Shared by every request of the current call; it returns to 0 after a success and after
        /// giving up.
        /// </summary>
        private int _nRetries = 0;
        // a failed request is sent again a few times, then the batch ends with the error
        void RetryRequest(DalvoniaErrorCodes code)
        {
            // The counter allows three resends, so one request is sent at most four times before
            // the batch fails. With no _info it gives up at once.
            if (_info != null && ++_nRetries <= 3)
            {
                // The resend runs on another thread, so this callback returns before the new reply
                // arrives.
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                return;
            }
            // Recording the failure and then setting the event lets the waiting loop in
            // GetVersionsList read _bLastResultSuccess and stop.
            _nRetries = 0;
            _lastErrorCode = code;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
        }

        /// <summary>
        /// Handles the reply to the cold storage start request; a reply without an ErrorCode node
        /// counts as success.
        /// </summary>
        void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the reply cannot pull in external DTDs or entities while it is
                // parsed.
                doc.XmlResolver = null;
                doc.LoadXml(sMetaActionResult);
                XmlNode xMetaNode = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xMetaNode != null)
                {
                    // A non-numeric ErrorCode throws here and ends in the catch below, which
                    // retries with XmlParsingError.
                    DalvoniaErrorCodes iResult = (DalvoniaErrorCodes)Convert.ToInt32(xMetaNode.InnerText);
                    if (iResult != DalvoniaErrorCodes.Success)
                    {
                        RetryRequest(iResult);
                        return;
                    }
                }
                _lastErrorCode = DalvoniaErrorCodes.Success;
                _bLastResultSuccess = true;
                _nRetries = 0;
                _batchCompleteEvent.Set();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                RetryRequest(DalvoniaErrorCodes.XmlParsingError);
            }
        }

        void oBririRo_CSStrartError(DalvoniaErrorCodes errorcode, string errorMessage)
        {
            RetryRequest(errorcode);
        }

        /// <summary>
        /// Collects rejected IDs only in cold storage mode and never stores the same ID twice.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;
            
            if (_filesToAbort == null)
                return;

            if (_filesToAbort.Contains(id))
                return;

            _filesToAbort.Add(id);
        }

        /// <summary>
        /// Cold storage only; it is called for every parsed page, so the next request's Skip
        /// element carries only the rejections from the latest page.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;

            _filesToAbort.Clear();
        }

        /// <summary>
        /// Parses one page of a list reply into restore items, then either asks for the next page
        /// or marks the batch finished. Any exception while parsing retries the whole page.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sMetaActionResult);
                XmlNode xMetaNode = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xMetaNode != null)
                {
                    DalvoniaErrorCodes iResult = (DalvoniaErrorCodes)Convert.ToInt32(xMetaNode.InnerText);
                    if (iResult != DalvoniaErrorCodes.Success)
                    {
                        RetryRequest(iResult);
                        return;
                    }
                }
                // The cold storage job ID is stored on the worker and echoed in every later
                // request; a reply without it is retried as an invalid server response.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode JobIDNode = doc.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (JobIDNode == null || String.IsNullOrEmpty(JobIDNode.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        RetryRequest(DalvoniaErrorCodes.InvalidServerResponse);
                        return;
                    }
                    _RestoreWorker.sColdStorageJobID = JobIDNode.InnerText;
                }
                XmlNode xFilesNode = doc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (xFilesNode == null || xFilesNode.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    RetryRequest(DalvoniaErrorCodes.InvalidServerResponse);
                    return;
                }
                
                bool fThereIsMore = false;
                // The IsThereMore attribute must exist and read true or false, or the conversion
                // throws and the page is retried as an XML parsing error.
                fThereIsMore = Convert.ToBoolean(xFilesNode.Attributes.GetNamedItem("IsThereMore").Value);
                    
                XmlNodeList xDownloadFilesInfos = xFilesNode.SelectNodes("File");
                if (xDownloadFilesInfos == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    RetryRequest(DalvoniaErrorCodes.InvalidServerResponse);
                    return;
                }

                // Rejections from the previous page are dropped before this page's rejections are
                // gathered.
                ClearAbortList();

                foreach (XmlNode xDownloadFileInfo in xDownloadFilesInfos)
                {
                    // Stays empty unless a cold storage ID attribute is found; a missing ID is
                    // ignored by the empty catch.
                    string sFileID = "";
                    if (xDownloadFileInfo.Attributes != null)
                    {
                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            try
                            {
                                sFileID = xDownloadFileInfo.Attributes.GetNamedItem("ID").Value;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // A missing Path attribute makes GetNamedItem return null, so reading
                        // Value throws and the whole page is retried.
                        string sFilePath = xDownloadFileInfo.Attributes.GetNamedItem("Path").Value;
                        if (string.IsNullOrEmpty(sFilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                            continue;
                        }

                        string sDownloadURL = string.Empty;
                        // Cold storage entries are read without a URL; other entries lacking one
                        // are skipped.
                        if (!_RestoreWorker.bIsColdStorageRestore)
                        {
                            sDownloadURL = xDownloadFileInfo.Attributes.GetNamedItem("URL").Value;
                            if (string.IsNullOrEmpty(sDownloadURL))
                            {
                                CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                                continue;
                            }
                        }

                        RestoreFileInfoItem fileItem = new RestoreFileInfoItem(false);
                        // Replace works left to right on pairs that do not overlap, so "a///b"
                        // becomes "a//b" and only doubled slashes become single.
                        sFilePath = sFilePath.Replace("//", "/");
                        fileItem.FilePath = sFilePath;
                        fileItem.DownloadURL = sDownloadURL;
                        // The hash of the normalized path is the key in the worker's lists, so the
                        // same path from another page or batch maps to the same entry.
                        UInt64 uFileId = HashGenerator.uComputeHashForString(fileItem.FilePath);
                        // M_date is a Windows file time; a value of 0 or below skips both the date
                        // range filter and the later-version check.
                        long fileDate = Convert.ToInt64(xDownloadFileInfo.Attributes.GetNamedItem("M_date").Value);

                        if (fileDate > 0)
                        {
                            // FromFileTime converts to local time, and the range check below
                            // compares that local value with the worker's bounds.
                            fileItem.ModDate = DateTime.FromFileTime(fileDate);
                            if (_RestoreWorker.EnableDateRange)
                            {
                                if ((fileItem.ModDate > _RestoreWorker.DateRangeEnd) || (fileItem.ModDate < _RestoreWorker.DateRangeStart))
                                {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", sFilePath));
                                    CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", fileItem.ModDate.ToShortDateString()));
                                    AddToAbortList(sFileID);
                                    continue;
                                }
                            }
                            
                            // If the worker already lists this path with a later modification
                            // date, this version is skipped.
                            RestoreFileInfoItem dupItem = _RestoreWorker.GetItemInRestoreListByID(uFileId);
                            if (dupItem != null)
                            {
                                if (dupItem.ModDate > fileItem.ModDate)
                                    continue;
                            }
                        }
                        // The Flag attribute is read as a bit mask; only the Deleted bit is tested
                        // here, and block handling below uses the item's block properties.
                        fileItem.Flags = (FileFlags.FlagsNumbers)Convert.ToInt64(xDownloadFileInfo.Attributes.GetNamedItem("Flag").Value);
                        // A deleted file is still kept when the worker restores deleted files or
                        // when the job is a version restore.
                        if ((fileItem.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted)
                        {
                            if (!_RestoreWorker.bRestoreDeletedFiles)
                            {
                                if (!_RestoreWorker.IsVersionRestore)
                                {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", sFilePath));
                                    AddToAbortList(sFileID);
                                    continue;
                                }
                            }
                        }
                        fileItem.FileAttributes   = Convert.ToInt32(xDownloadFileInfo.Attributes.GetNamedItem("Att").Value);
                        fileItem.FileSizeCompressed   = Convert.ToUInt64(xDownloadFileInfo.Attributes.GetNamedItem("C_Size").Value);
                        fileItem.FileSizeFlat         = Convert.ToUInt64(xDownloadFileInfo.Attributes.GetNamedItem("O_Size").Value);

                        // A file of original size 0 also counts as 0 compressed bytes, so it adds
                        // nothing to the download total.
                        if (fileItem.FileSizeFlat == 0)
                            fileItem.FileSizeCompressed = 0;

                        // Block pieces and their sources also go into the delta list under the
                        // file's hash. The restore list keys a source by the file's hash and a
                        // block piece by the hash of that hash's decimal string, so both can exist
                        // for one path.
                        if ((fileItem.IsBlockFile) || (fileItem.IsBlockSource))
                        {
                            try
                            {
                                if (fileItem.IsBlockSource)
                                {
                                    RestoreFileInfoItem fileitm = _RestoreWorker.GetItemInRestoreListByID(uFileId);
                                    // A source already listed under this key is skipped.
                                    if (!String.IsNullOrEmpty(fileitm.FilePath))
                                        continue;

                                    _RestoreWorker.AddOrUpdateItemInRestoreList(uFileId, fileItem, true);
                                    if (_RestoreWorker.VerifyFileDownload(ref fileItem, false) != RestoreWorkers.DownloadVerificationError.Success)
                                        AddToAbortList(sFileID);
                                    else
                                    {
                                        if (_RestoreWorker.VerifyHybridLocation(ref fileItem) != RestoreWorkers.DownloadVerificationError.Success)
                                            AddToAbortList(sFileID);
                                    }
                                }
                                else
                                {
                                    // Example: if the path hashes to 12345, the block piece is
                                    // stored under the hash of the string "12345".
                                    UInt64 uBlockFileId = HashGenerator.uComputeHashForString(uFileId.ToString());
                                    RestoreFileInfoItem fileitm = _RestoreWorker.GetItemInRestoreListByID(uBlockFileId);
                                    if (!String.IsNullOrEmpty(fileitm.FilePath))
                                        continue;

                                    _RestoreWorker.AddOrUpdateItemInRestoreList(uBlockFileId, fileItem, true);
                                    if (_RestoreWorker.VerifyFileDownload(ref fileItem, false) != RestoreWorkers.DownloadVerificationError.Success)
                                        AddToAbortList(sFileID);
                                    else
                                    {
                                        if (_RestoreWorker.VerifyHybridLocation(ref fileItem) != RestoreWorkers.DownloadVerificationError.Success)
                                            AddToAbortList(sFileID);
                                    }
                                }
                                // An existing delta entry for the file is updated, so a source and
                                // a block piece that arrive separately end up in one entry.
                                RestoreWorkers.DeltaItem deltaItem = _RestoreWorker.GetItemFromDeltaListByID(uFileId);
                                if (deltaItem == null)
                                    deltaItem = new RestoreWorkers.DeltaItem();
                                if (fileItem.IsBlockSource)
                                {
                                    deltaItem.BlockSourceItem = fileItem;
                                }
                                else
                                {
                                    deltaItem.BLockItem = fileItem;
                                    deltaItem.HasBlockItem = true;
                                }
                                _RestoreWorker.AddOrUpdateItemInDeltaList(uFileId, deltaItem, true);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + fileItem.FilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
                            }
                        }
                        else
                        {
                            // Outside cold storage, a key that already holds a path makes this
                            // file skipped; in cold storage the entry is overwritten.
                            if (!_RestoreWorker.bIsColdStorageRestore)
                            {
                                RestoreFileInfoItem fileitm = _RestoreWorker.GetItemInRestoreListByID(uFileId);
                                if (!String.IsNullOrEmpty(fileitm.FilePath))
                                    continue;
                            }
                            _RestoreWorker.AddOrUpdateItemInRestoreList(uFileId, fileItem, true);

                            // A failed download or location check rejects the file through
                            // AddToAbortList, which records it only in cold storage mode.
                            if (_RestoreWorker.VerifyFileDownload(ref fileItem, false) != RestoreWorkers.DownloadVerificationError.Success)
                                AddToAbortList(sFileID);
                            else
                            {
                                if (_RestoreWorker.VerifyHybridLocation(ref fileItem) != RestoreWorkers.DownloadVerificationError.Success)
                                    AddToAbortList(sFileID);
                            }
                        }
                        // The totals take in the sizes of every file that reaches this point,
                        // including files that were just rejected.
                        _RestoreWorker.nTotalCopySize += fileItem.FileSizeFlat;
                        _RestoreWorker.nTotalDownloadSize += fileItem.FileSizeCompressed;
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                        continue;
                    }

                    _nTotalFilesProcessed++;
                    // Throttles progress events to one per _ProgressSpan.
                    if (System.DateTime.Now >= _LastSentProgressDate.Add(_ProgressSpan))
                    {
                        _LastSentProgressDate = System.DateTime.Now;
                        eventDownloadListFilesProgress(_nTotalFilesProcessed);
                    }
                }
                // Sends the exact count after each page, since the throttle may have held back the
                // last update.
                eventDownloadListFilesProgress(_nTotalFilesProcessed);
                
                // On abort the batch event is still set, so the waiting loop wakes up, sees the
                // abort and returns.
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }

                // The next page repeats the same batch with a higher index; because plain file
                // hashes are sent only on page 0, later pages of a file batch carry an empty file
                // list.
                if (fThereIsMore && _info != null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    return;
                }
                // The whole batch is done: success is recorded and the waiting loop is released.
                _lastErrorCode = DalvoniaErrorCodes.Success;
                _bLastResultSuccess = true;
                _nRetries = 0;
                _batchCompleteEvent.Set();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                RetryRequest(DalvoniaErrorCodes.XmlParsingError);
            }
        }

        /// <summary>
        /// Builds the cold storage start request: account fields, machine GUID, job ID, Skip list
        /// and date range. On an exception it logs and returns whatever was built, which may be
        /// null.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                if (xAction == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement xClientXml = xDoc.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();
                sbData.Append("<Root><Settings>");
                sbData.Append("<Action>StartRestoreCold</Action>");
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    // -1 is sent when no job ID has been received yet.
                    string sjID = "-1";
                    if (!String.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
                        sjID = _RestoreWorker.sColdStorageJobID;
                    sbData.Append("<JobID><![CDATA[" + sjID + "]]></JobID>");
                    StringBuilder idf = new  StringBuilder();
                    // Joins the IDs with '|', so the list [a, b, c] becomes "a|b|c".
                    if(_filesToAbort.Count > 0)
                    {
                        string last = _filesToAbort[_filesToAbort.Count -1];
                        foreach (string f in _filesToAbort)
                        {
                            idf.Append(f);
                            if(f != last)
                                idf.Append('|');
                        }
                    }
                    sbData.Append("<Skip><![CDATA[" + idf.ToString() + "]]></Skip>");
                }

                // A bound left at DateTime.MinValue is sent as 0; otherwise it is sent as a UTC
                // file time.
                sbData.Append("<DATE_FROM><![CDATA[" + ((_RestoreWorker.DateRangeStart == DateTime.MinValue) ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                sbData.Append("<DATE_TO><![CDATA[" + ((_RestoreWorker.DateRangeEnd == DateTime.MinValue) ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                sbData.Append("</Settings></Root>");
                xClientXml.InnerXml = sbData.ToString();
                xAction.AppendChild(xClientXml);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
            }
            return xDoc;
        }
        /// <summary>
        /// Builds one page of the list request from _Index, the batch in _ListfilesRequest and, in
        /// cold storage mode, the job ID and skip list. On an exception it logs and returns
        /// whatever was built, which may be null.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xAction = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                if (xAction == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement xClientXml = xDoc.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();
                sbData.Append("<Root><Settings>");
                sbData.Append(_RestoreWorker.bIsColdStorageRestore ? "<Action>DownloadMultipleColdRange</Action>" : "<Action>DownloadRange</Action>");
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbData.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                // The page size sent depends on the mode: _LimitCS for cold storage, _Limit
                // otherwise.
                sbData.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString()) + "]]></Limit>");
                sbData.Append("<DATE_FROM><![CDATA[" + ((_RestoreWorker.DateRangeStart == DateTime.MinValue) ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                sbData.Append("<DATE_TO><![CDATA[" + ((_RestoreWorker.DateRangeEnd == DateTime.MinValue) ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string sjID = "-1";
                    if (!String.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
                        sjID = _RestoreWorker.sColdStorageJobID;
                    sbData.Append("<JobID><![CDATA[" + sjID + "]]></JobID>");
                    StringBuilder idf = new StringBuilder();
                    if (_filesToAbort.Count > 0)
                    {
                        string last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string f in _filesToAbort)
                        {
                            idf.Append(f);
                            if (f != last)
                                idf.Append('|');
                        }
                    }
                    sbData.Append("<Skip><![CDATA[" + idf.ToString() + "]]></Skip>");
                }

                // Written through bool.ToString, so the element holds "True" or "False".
                sbData.Append("<IsFolder><![CDATA[" + ((isFolder) ? true : false) + "]]></IsFolder>");
                // IsHash="1" goes with entries that hold path hashes rather than paths.
                sbData.Append("<Files IsHash=\"1\">");
                foreach (KeyValuePair<string, bool> kv in _ListfilesRequest)
                {
                    if (string.IsNullOrEmpty(kv.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                        continue;
                    }
                    // Entries under "Cold Storage" or "Storage" are sent only when this is a cold
                    // storage restore.
                    if (kv.Key.StartsWith("Cold Storage") || kv.Key.StartsWith("Storage"))
                    {
                        if(!_RestoreWorker.bIsColdStorageRestore)
                            continue;
                    }
                    string path = kv.Key; 
                    // Plain file hashes go only into the first page's request.
                    if (!kv.Value)
                    {
                        if (_Index == 0)
                        {
                            // Normalized before hashing: backslashes become slashes and colons are
                            // removed, so "C:\Docs\a.txt" becomes "C/Docs/a.txt"; the cold storage
                            // prefix is also removed.
                            path = path.Replace('\\', '/');
                            path = path.Replace(":", "");
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                if (path.StartsWith("Cold Storage/"))
                                    path = path.Remove(0, "Cold Storage/".Length);
                            }
                            sbData.Append("<File><![CDATA[" + HashGenerator.sComputeHashForString(path) + "]]></File>");
                        }
                    }
                    else
                    {
                        // Folders are sent on every page, and the cold storage root itself is sent
                        // as 0 instead of a hash.
                        bool isRoot = false;
                        path = path.Replace('\\', '/');
                        path = path.Replace(":", "");
                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            if (path.StartsWith("Cold Storage/"))
                                path = path.Remove(0, "Cold Storage/".Length);
                            else if (string.Compare("Cold Storage", path, true) == 0 || string.Compare("Storage", path, true) == 0)
                                isRoot = true;
                        }
                        sbData.Append("<File><![CDATA[" + ((isRoot) ? (0).ToString() : (HashGenerator.sComputeHashForString(path)).ToString()) + "]]></File>");
                    }                        
                }
                sbData.Append("</Files>");
                sbData.Append("</Settings></Root>");
                xClientXml.InnerXml = sbData.ToString();
                xAction.AppendChild(xClientXml);
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListVersionsForDownload --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Both);
            }
            
            return xDoc;
        }
        
        /// <summary>
        /// Error code of the last batch that finally failed, passed to eventDownloadListFilesError
        /// and eventDownloadListFilesComplete.
        /// </summary>
        private DalvoniaErrorCodes _lastErrorCode = DalvoniaErrorCodes.Success;

        /// <summary>
        /// Accepts any policy node without checking it.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
