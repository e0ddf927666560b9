/*
 * Builds a restore list by asking the online manager, in batches, which files lie under a set of
 * chosen folders and files, and passes each returned file to a RestoreWorkers instance.
 * GetFilesList splits the input into folders and plain files. It sends folder batches of up to 20
 * and file batches of up to 2000, and after each send it blocks the calling thread, polling every
 * 500 ms, until a response handler sets _batchCompleteEvent or AbortPopulation sets _abortEvent.
 * The handlers parse the XML reply, ask for the next page by incrementing _Index while IsThereMore
 * is true, and resend a failing request up to three times through _delSendReq before recording the
 * error. For cold storage restores the class also collects the IDs of files it drops, and can
 * finish by sending a start request on a new manager object.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using JalteTra;

namespace Dalvonia
{
  /// <summary>
  /// Holds per-run state that the blocking GetFilesList loop shares with the response handlers.
  /// Retries and next-page requests go through BeginInvoke, so this state may be touched from other
  /// threads; GetFilesList resets it at the start of each call.
  /// </summary>
  public class ListFilesForDownload : OnlineHandlerBase
  {
    #region Definitions

    // The number of items that are listed for each request
    const long _Limit = 2000;
    /// <summary>
    /// Page size sent in the Limit element for cold storage restores. _Limit is sent for other
    /// restores and is also the batch size for plain files in GetFilesList.
    /// </summary>
    const long _LimitCS = 2000;
    // The index is 0 at the first request, and is incremented for each other request
    long _Index = 0;
    /// <summary>
    /// Together with _ProgressSpan this throttles progress events; MinValue makes the first
    /// accepted file always raise one.
    /// </summary>
    DateTime _LastSentProgressDate = DateTime.MinValue;
    /// <summary>
    /// Progress events are raised at most once per 100 ms while a page is parsed, plus once at the
    /// end of every page.
    /// </summary>
    readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);

    readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();

    /// <summary>
    /// Machine of the current run; the retry and next-page paths resend only while this is
    /// non-null.
    /// </summary>
    MachineInfo _info;
    /// <summary>
    /// Current batch, mapping a path to true for a folder or false for a file; read by
    /// xDocCreateListFilesDownloadActionXML and cleared after each batch succeeds.
    /// </summary>
    Dictionary<string, bool> _ListfilesRequest;
    /// <summary>
    /// Counts accepted file nodes across all batches and pages of one run; nodes skipped by a
    /// filter or a missing value are not counted.
    /// </summary>
    long _nTotalFilesProcessed = 0;
    /// <summary>
    /// Receives every accepted item, the delta entries, the size totals and the cold storage JobID.
    /// </summary>
    RestoreWorkers _RestoreWorker;
    /// <summary>
    /// Set by AbortPopulation; the loops and the response handler test it with WaitOne(0), so
    /// checking it never blocks.
    /// </summary>
    readonly ManualResetEvent _abortEvent;
    /// <summary>
    /// Reset before each request and set by a handler when the batch ends, either with success or
    /// after retries run out; GetFilesList polls it.
    /// </summary>
    readonly ManualResetEvent _batchCompleteEvent;
    /// <summary>
    /// Outcome of the last batch, read by GetFilesList after _batchCompleteEvent is set.
    /// </summary>
    bool _bLastResultSuccess = true;
    Settings thisSettings;
    public bool ForceResetCSJobs = false;
    /// <summary>
    /// Cold storage IDs of files that were filtered out or failed verification; created only for
    /// cold storage runs and sent as the pipe-separated Skip element.
    /// </summary>
    List<string> _filesToAbort = null;
    /// <summary>
    /// Kind of the current batch, passed again on retries and next-page requests so they rebuild
    /// the same request.
    /// </summary>
    bool _isFolder = false;
    #endregion

    #region Public events

    public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
    public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
    public override event OnlineHandlerError OnlineHandlerErrorEvent;
    /// <summary>
    /// The error code is _lastErrorCode, which is NoError when every batch succeeded.
    /// </summary>
    public delegate void ListDownloadFilesCompleteDelegate(LanreNor.DalvoniaErrorCodes code, RestoreWorkers worker);
    public delegate void ListDownloadFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);
    public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);
    /// <summary>
    /// Shared signature of the listing and start request builders, so _delSendReq can point at
    /// either one.
    /// </summary>
    private delegate void SendRequestDel(MachineInfo info, bool isFolder);

    public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
    public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
    public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;
    /// <summary>
    /// Sender used for retries and next pages; GetFilesList points it at the listing request and
    /// later switches it to the start request for the cold storage start.
    /// </summary>
    private event SendRequestDel _delSendReq;
    /// <summary>
    /// Must be called before any request is sent, because the senders throw without settings. The
    /// settings XML is built once and cached in _settingsDoc, so later calls do not change requests
    /// already built from it.
    /// </summary>
    public void SetSettings(Settings settings)
    {
      thisSettings = settings;
    }
    /// <summary>
    /// Only signals; the loops in GetFilesList and the response handler notice it at their next
    /// check.
    /// </summary>
    public void AbortPopulation()
    {
      if (_abortEvent != null)
        _abortEvent.Set();
    }
    #endregion


    #region Online Manager Functions

    // Initialising Events and local varaibles of class

    public ListFilesForDownload()
      : base()
    {
      // Both events start unsignaled.
      _abortEvent = new ManualResetEvent(false);
      _batchCompleteEvent = new ManualResetEvent(false);
    }
    /// <summary>
    /// Built lazily on the first request and reused for every later one.
    /// </summary>
    XmlDocument _settingsDoc = null;
    XmlDocument[] _ActionsDocs = null;

    public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
    {
      // this is not used, but called from the base class implementaion
    }
    /// <summary>
    /// Returns the live list, not a copy; it is null until a cold storage run has started.
    /// </summary>
    public List<string> GetAbortList()
    {
      return _filesToAbort;
    }
    /// <summary>
    /// Pairs the cached settings XML with a freshly built listing action and hands both to
    /// oBririRo.vPrepareActions. The outcome is expected through the MetaFunctionCompleteEvent or
    /// ErrorOccurred handlers that GetFilesList subscribes.
    /// </summary>
    public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
    {
      if (thisSettings == null)
        throw new Exception("Invalid settings");

      if (_settingsDoc == null)
        _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);

      // Setting the meta function to invoke for the current online manager request
      // Must be set each time the method is invoked, as it is reset at the end of the invoke
      _ActionsDocs = null;
      // The action XML is rebuilt on every send, so it picks up the current _Index,
      // _ListfilesRequest and skip list.
      _ActionsDocs = new XmlDocument[2] { _settingsDoc, xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder) };
      oBririRo.vPrepareActions(_ActionsDocs, true);
      // Sending Request to invoke online manager

    }
    /// <summary>
    /// Same steps as vSendOnlineHandlerRequestWithType, but the action asks the server to start the
    /// cold storage restore job.
    /// </summary>
    public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
    {
      if (thisSettings == null)
        throw new Exception("Invalid settings");

      if (_settingsDoc == null)
        _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);

      _ActionsDocs = null;
      _ActionsDocs = new XmlDocument[2] { _settingsDoc, xDocCreateColdStorageStartXML(oMachineInfo, isFolder) };
      oBririRo.vPrepareActions(_ActionsDocs, true);
    }
    /// <summary>
    /// Runs synchronously on the caller's thread until every batch is listed. It ends in one of
    /// three ways: the complete event on success, the error event with the last error code, or a
    /// plain return with only a log line on abort. files maps each path to true for a folder, and
    /// startCS only matters for cold storage restores.
    /// </summary>
    public void GetFilesList(MachineInfo Info, Dictionary<string, bool> files, RestoreWorkers worker, bool startCS = false)
    {
      // Bad arguments go through the error handler, and so into RetryRequest, before any run state
      // is reset.
      if (files == null || files.Count == 0 || worker == null || Info == null)
      {
        oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes.ListDownloadFilesFailedNoFiles, "Invalid argument specified to download");
        return;
      }
      // All per-run fields are reset here so the same object can run again.
      _Files.Clear();
      _info = Info;
      _bLastResultSuccess = true;
      _lastErrorCode = LanreNor.DalvoniaErrorCodes.NoError;
      _nRetries = 0;
      _Index = 0;
      _nTotalFilesProcessed = 0;
      _LastSentProgressDate = DateTime.MinValue;
      _RestoreWorker = worker;
      _ListfilesRequest = new Dictionary<string, bool>();

      // Every handler is removed before the listing handlers are added, so repeated calls do not
      // subscribe twice and start-request handlers from an earlier run are dropped.
      oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
      oBririRo.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_CSStartSuccess);
      oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
      oBririRo.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_CSStrartError);
      _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequestWithType);
      _delSendReq -= new SendRequestDel(vSendStartHandlerRequest);
      oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
      oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
      _delSendReq += new SendRequestDel(vSendOnlineHandlerRequestWithType);
      if (_RestoreWorker.bIsColdStorageRestore)
        _filesToAbort = new List<string>();

      // Folders and files are split so that all folders are listed first, in batches of 20, and
      // plain files afterwards in batches of _Limit.
      Dictionary<string, bool> dictFolders = new Dictionary<string, bool>();
      Dictionary<string, bool> dictFiles = new Dictionary<string, bool>();
      foreach (KeyValuePair<string, bool> pair in files)
      {
        if (pair.Value) // is flder
          dictFolders.Add(pair.Key, pair.Value);
        else
          dictFiles.Add(pair.Key, pair.Value);
      }

      // index counts the items added so far. A batch is sent when it reaches a multiple of 20 or
      // the last folder; for example, 45 folders are sent at 20, 40 and 45.
      int index = 0;
      foreach (KeyValuePair<string, bool> pair in dictFolders)
      {
        if (_abortEvent.WaitOne(0))
        {
          CoreStaticMembers.ologger.LogToFile("Population Aborted");
          return;
        }

        index++;
        _ListfilesRequest.Add(pair.Key, pair.Value);
        if ((index % 20) == 0 || index == dictFolders.Keys.Count)
        {
          _isFolder = true;
          // Reset before sending, so a signal left over from the previous batch is not taken as
          // this batch's answer.
          _batchCompleteEvent.Reset();
          vSendOnlineHandlerRequestWithType(Info, true); // send one call with no more than 20 items to the server
          // Polls every 500 ms rather than waiting forever, so an abort is noticed while a batch
          // is still outstanding.
          while (!_batchCompleteEvent.WaitOne(0)) // wait for the result
          {
            if (_abortEvent.WaitOne(0))
            {
              CoreStaticMembers.ologger.LogToFile("Population Aborted");
              return;
            }
            Thread.Sleep(500);
          }

          // The first failed batch stops the whole run; later batches are not sent.
          if (!_bLastResultSuccess)
          {
            eventDownloadListFilesError(_lastErrorCode);
            return;
          }

          // Clearing the batch and setting _Index back to 0 makes the next batch start at its
          // first page.
          _ListfilesRequest.Clear();
          _Index = 0;
        }
      }

      if (_bLastResultSuccess) // list the files only if no error occured
      {
        _ListfilesRequest.Clear();
        index = 0;

        foreach (KeyValuePair<string, bool> pair in dictFiles)
        {
          if (_abortEvent.WaitOne(0))
          {
            CoreStaticMembers.ologger.LogToFile("Population Aborted");
            return;
          }

          index++;
          _ListfilesRequest.Add(pair.Key, pair.Value);
          // With 4500 files, batches are sent at 2000, 4000 and 4500 items.
          if ((index % _Limit) == 0 || index == dictFiles.Keys.Count)
          {
            _isFolder = false;
            _batchCompleteEvent.Reset();
            vSendOnlineHandlerRequestWithType(Info, false); // send one call with no more than 2000 items to the server
            while (!_batchCompleteEvent.WaitOne(0)) // wait for the result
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


      // we have finished the restore list.. if this is a cold storage restore, create a new engine to restart the server job
      if (_RestoreWorker.bIsColdStorageRestore)
      {
        // A new manager object is created so that only the start-request handlers are attached to
        // it. _delSendReq is switched so that retries resend the start request rather than the
        // listing request.
        if (startCS)
        {
          oBririRo = new BririRo.DalvoniaOnlineManager();
          oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_CSStartSuccess);
          oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_CSStrartError);
          _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequestWithType);
          _delSendReq += new SendRequestDel(vSendStartHandlerRequest);
          _batchCompleteEvent.Reset();
          vSendStartHandlerRequest(Info, dictFiles.Count == 0);
          while (!_batchCompleteEvent.WaitOne(0)) // wait for the result
          {
            if (_abortEvent.WaitOne(0))
            {
              CoreStaticMembers.ologger.LogToFile("Population Aborted");
              return;
            }
            Thread.Sleep(500);
          }

          // A start request that still fails after its retries is reported through the error
          // event, not the complete event.
          if (!_bLastResultSuccess)
          {
            eventDownloadListFilesError(_lastErrorCode);
            return;
          }
        }
      }

      // completing operation
      eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
    }

    /// <summary>
    /// Last error recorded by RetryRequest, or NoError after a successful batch.
    /// </summary>
    LanreNor.DalvoniaErrorCodes _lastErrorCode = LanreNor.DalvoniaErrorCodes.NoError;
    void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
    {
      RetryRequest(errorCode);
    }
    /// <summary>
    /// Retries of the current request; reset after a success and after the retries run out.
    /// </summary>
    int _nRetries = 0;
    // a failed request is sent again a few times, then the batch ends with the error
    void RetryRequest(LanreNor.DalvoniaErrorCodes code)
    {
      // Because of the pre-increment, failures 1, 2 and 3 are resent and the fourth ends the
      // batch. With _info null, the counter is not incremented and the batch fails at once.
      if (_info != null && ++_nRetries <= 3)
      {
        // BeginInvoke resends on a pool thread and this handler returns immediately. The resend
        // uses the unchanged _Index and _ListfilesRequest, so the same page is asked for again.
        _delSendReq.BeginInvoke(_info, _isFolder, null, null); // retry
        return;
      }
      _nRetries = 0;
      _lastErrorCode = code;
      _bLastResultSuccess = false;
      // Releases the waiting loop, which then finds _bLastResultSuccess false and raises the error
      // event.
      _batchCompleteEvent.Set();
    }
    /// <summary>
    /// Handles the reply to the cold storage start request. A non-NoError ErrorCode is retried; a
    /// reply with no ErrorCode node counts as success.
    /// </summary>
    void oBririRo_CSStartSuccess(string sMetaActionResult)
    {
      try
      {
        XmlDocument oErrorDoc = new XmlDocument();
        oErrorDoc.LoadXml(sMetaActionResult);

        XmlNode oErrorNode = oErrorDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
        if (oErrorNode != null)
        {
          // Non-numeric text makes Convert.ToInt32 throw, which lands in the catch and is retried
          // as XmlParsingError.
          LanreNor.DalvoniaErrorCodes code = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(oErrorNode.InnerText);
          if (code != LanreNor.DalvoniaErrorCodes.NoError)
          {
            RetryRequest(code);
            return;
          }
        }

        _lastErrorCode = LanreNor.DalvoniaErrorCodes.NoError;
        _bLastResultSuccess = true;
        _nRetries = 0;
        _batchCompleteEvent.Set();
      }
      catch (Exception ex)
      {
        CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.ERROR, LogActionType.CSStart);
        CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.ERROR, LogActionType.CSStart);
        CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
        RetryRequest(LanreNor.DalvoniaErrorCodes.XmlParsingError);
      }
    }
    void oBririRo_CSStrartError(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
    {
      RetryRequest(errorCode);
    }
    /// <summary>
    /// Ignored for non-cold-storage runs. The Contains check keeps entries unique, and an empty ID
    /// is still added when the node had none.
    /// </summary>
    void AddToAbortList(string id)
    {
      if (!_RestoreWorker.bIsColdStorageRestore || _filesToAbort == null || _filesToAbort.Contains(id))
        return; // not cs restore, nothing to abort

      _filesToAbort.Add(id);
    }
    /// <summary>
    /// Called before each page is parsed, so the Skip element of the next request carries only the
    /// IDs dropped from the latest page.
    /// </summary>
    void ClearAbortList()
    {
      if (!_RestoreWorker.bIsColdStorageRestore)
        return; // not cs restore, nothing to abort

      _filesToAbort.Clear();
    }
    /// <summary>
    /// Parses one page of the listing reply. It stores the cold storage JobID, filters each File
    /// node and adds the survivors to the worker. It then either requests the next page or signals
    /// that the batch is complete. A server error, a missing element, or any exception leads to
    /// RetryRequest.
    /// </summary>
    void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
    {
      try
      {
        XmlDocument oErrorDoc = new XmlDocument();
        oErrorDoc.LoadXml(sMetaActionResult);

        XmlNode oErrorNode = oErrorDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
        if (oErrorNode != null)
        {
          LanreNor.DalvoniaErrorCodes code = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(oErrorNode.InnerText);
          if (code != LanreNor.DalvoniaErrorCodes.NoError)
          {
            RetryRequest(code);
            return;
          }
        }

        XmlNode oJobIDNode;
        if (_RestoreWorker.bIsColdStorageRestore) // get JobID for cold storage restores
        {
          oJobIDNode = oErrorDoc.SelectSingleNode("/OnlineApi/Response/Message/JobID");
          if (oJobIDNode == null || string.IsNullOrEmpty(oJobIDNode.InnerText))
          {
            CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
            RetryRequest(LanreNor.DalvoniaErrorCodes.InvalidServerResponse);
            return;
          }
          // Later requests send this ID in the JobID element instead of -1.
          _RestoreWorker.sColdStorageJobID = oJobIDNode.InnerText;
        }

        XmlNode oFilesNode = oErrorDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
        if (oFilesNode == null || oFilesNode.Attributes == null)
        {
          CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
          RetryRequest(LanreNor.DalvoniaErrorCodes.InvalidServerResponse);
          return;
        }

        bool moreFilesAvailable = false;
        // GetNamedItem returns null for a missing attribute, and that throws here, so a reply
        // without IsThereMore is retried as XmlParsingError.
        moreFilesAvailable = Convert.ToBoolean(oFilesNode.Attributes.GetNamedItem("IsThereMore").Value);

        XmlNodeList oFileList = oFilesNode.SelectNodes("File");
        if (oFileList == null)
        {
          CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
          RetryRequest(LanreNor.DalvoniaErrorCodes.InvalidServerResponse);
          return;
        }

        ClearAbortList();
        foreach (XmlNode oFileInfo in oFileList)
        {
          if (oFileInfo.Attributes != null)
          {
            // Stays empty if the node has no ID attribute, because the exception is swallowed.
            string csID = "";
            if (_RestoreWorker.bIsColdStorageRestore)
            {
              try
              {
                csID = oFileInfo.Attributes.GetNamedItem("ID").Value;
              }
              catch (Exception) { }
            }

            // A missing Path attribute throws into the outer catch, so the whole page is requested
            // again.
            string sFilePath = oFileInfo.Attributes.GetNamedItem("Path").Value;
            if (string.IsNullOrEmpty(sFilePath))
            {
              CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + sFilePath, LogActionStatus.ERROR, LogActionType.OtherTask);
              CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.ERROR, LogActionType.OtherTask);
              continue; // skip node
            }

            string sDownloadURL = string.Empty;
            if (!_RestoreWorker.bIsColdStorageRestore)
            {
              sDownloadURL = oFileInfo.Attributes.GetNamedItem("URL").Value;
              if (string.IsNullOrEmpty(sDownloadURL))
              {
                CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + sFilePath, LogActionStatus.ERROR, LogActionType.OtherTask);
                CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.ERROR, LogActionType.OtherTask);
                continue; // skip node
              }
            }

            RestoreFileInfoItem item = new RestoreFileInfoItem(false);
            // Fill file item
            sFilePath = sFilePath.Replace("//", "/");
            item.FilePath = sFilePath;
            item.DownloadURL = sDownloadURL;
            // check if this item exists already in the list (if yes, replace)
            ulong id = HashGenerator.uComputeHashForString(item.FilePath);
            // M_date is read as a Windows file time. A value of 0 or below leaves ModDate at its
            // default and skips the date range check.
            long nFileDate = Convert.ToInt64(oFileInfo.Attributes.GetNamedItem("M_date").Value);
            if (nFileDate > 0) // most used filtering, thus done first
            {
              item.ModDate = DateTime.FromFileTime(nFileDate);

              if (_RestoreWorker.EnableDateRange)
              {
                // Both range ends are inclusive: only dates strictly after DateRangeEnd or
                // strictly before DateRangeStart are dropped.
                if (item.ModDate > _RestoreWorker.DateRangeEnd || item.ModDate < _RestoreWorker.DateRangeStart)
                {
                  CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", sFilePath));
                  CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", item.ModDate.ToShortDateString()));
                  AddToAbortList(csID);
                  continue; // the file was modified outside the specified range, will not be restored
                }
              }
            }
            item.Flags = (Dalvonia.BackupManager.FileFlags.FlagsNumbers)Convert.ToInt64(oFileInfo.Attributes.GetNamedItem("Flag").Value);

            // variable in the advanced pane to indicate wheather a restore of deleted files is requested or not
            if ((item.Flags & Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted) == Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted // if the file is deleted
              && !_RestoreWorker.bRestoreDeletedFiles
              && !_RestoreWorker.IsVersionRestore
              )
            {
              CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", sFilePath));
              AddToAbortList(csID);
              continue; // the job does not require restoring deleted files
            }

            item.FileAttributes = Convert.ToInt32(oFileInfo.Attributes.GetNamedItem("Att").Value);
            item.FileSizeCompressed = Convert.ToUInt64(oFileInfo.Attributes.GetNamedItem("C_Size").Value);
            item.FileSizeFlat = Convert.ToUInt64(oFileInfo.Attributes.GetNamedItem("O_Size").Value);
            // A file with no content contributes nothing to the download total, whatever C_Size
            // says.
            if (item.FileSizeFlat == 0)
              item.FileSizeCompressed = 0;
            // Block items are keyed differently from plain items. A block source uses the path
            // hash. A block file uses the hash of that hash's decimal text, so both can sit in the
            // restore list at once. Both are then recorded in one delta entry under the path hash.
            if (item.IsBlockFile || item.IsBlockSource)
            {
              try
              {
                ulong bTreeID = id;
                if (item.IsBlockSource)
                {
                  // An entry that already has a path is kept and this node is skipped, without
                  // adding to the size totals or the progress count.
                  if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(bTreeID).FilePath))
                    continue; // the file already exists with a better flag and it would conflict to override it

                  _RestoreWorker.AddOrUpdateItemInRestoreList(bTreeID, item, true);
                  // A file that fails download verification or hybrid location verification stays
                  // in the restore list, but its cold storage ID is added to the skip list.
                  if(_RestoreWorker.VerifyFileDownload(ref item, false) != RestoreWorkers.DownloadVerificationError.Success)
                    AddToAbortList(csID);
                  else if (_RestoreWorker.VerifyHybridLocation(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                    AddToAbortList(csID);
                }
                else
                {
                  bTreeID = HashGenerator.uComputeHashForString(bTreeID.ToString());
                  if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(bTreeID).FilePath))
                    continue; // the file already exists with a better flag and it would conflict to override it

                  _RestoreWorker.AddOrUpdateItemInRestoreList(bTreeID, item, true);
                  if (_RestoreWorker.VerifyFileDownload(ref item, false) != RestoreWorkers.DownloadVerificationError.Success)
                    AddToAbortList(csID);
                  else if (_RestoreWorker.VerifyHybridLocation(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                    AddToAbortList(csID);
                }

                // Reuses the delta entry if the other half of the pair has already been seen,
                // otherwise starts a new one.
                RestoreWorkers.DeltaItem deltaItem = _RestoreWorker.GetItemFromDeltaListByID(id);
                if (deltaItem == null)
                  deltaItem = new RestoreWorkers.DeltaItem();
                if (item.IsBlockSource)
                  deltaItem.BlockSourceItem = item;
                else
                {
                  deltaItem.BLockItem = item;
                  deltaItem.HasBlockItem = true;
                }
                _RestoreWorker.AddOrUpdateItemInDeltaList(id, deltaItem, true);
              }
              catch (Exception e)
              {
                CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + item.FilePath, LogActionStatus.ERROR, LogActionType.CSStart);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.ERROR, LogActionType.CSStart);
              }
            }
            else
            {
              // For cold storage restores an existing entry is overwritten instead of skipped.
              if (!_RestoreWorker.bIsColdStorageRestore && !string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(id).FilePath))
                continue; // the file already exists with a better flag and it would conflict to override it

              _RestoreWorker.AddOrUpdateItemInRestoreList(id, item, true);
              if(_RestoreWorker.VerifyFileDownload(ref item, false) != RestoreWorkers.DownloadVerificationError.Success)
                AddToAbortList(csID);
              else if (_RestoreWorker.VerifyHybridLocation(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                AddToAbortList(csID);
            }
            // Totals build up on the worker across all batches and pages; filtered files never
            // reach this point.
            _RestoreWorker.nTotalCopySize += item.FileSizeFlat;
            _RestoreWorker.nTotalDownloadSize += item.FileSizeCompressed;
          }
          else
          {
            CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
            continue;
          }

          _nTotalFilesProcessed++;
          if (DateTime.Now >= _LastSentProgressDate.Add(_ProgressSpan))
          {
            _LastSentProgressDate = DateTime.Now;
            eventDownloadListFilesProgress(_nTotalFilesProcessed);
          }
        }
        eventDownloadListFilesProgress(_nTotalFilesProcessed);
        // Setting the batch event wakes the waiting loop, which then sees the abort itself and
        // returns.
        if (_abortEvent.WaitOne(0))
        {
          CoreStaticMembers.ologger.LogToFile("Population Aborted");
          _batchCompleteEvent.Set();
          return;
        }

        // The next page is requested with _Index + 1 and the same _isFolder. _batchCompleteEvent
        // stays unset, so GetFilesList keeps waiting.
        if (moreFilesAvailable && _info != null)
        {
          _Index++;
          _delSendReq.BeginInvoke(_info, _isFolder, null, null); // retry with incremented index to body to continue fetching the next batch
          return;
        }

        // Only reached when no further page is available, so the batch as a whole is marked
        // successful.
        _lastErrorCode = LanreNor.DalvoniaErrorCodes.NoError;
        _bLastResultSuccess = true;
        _nRetries = 0;
        _batchCompleteEvent.Set();
      }
      catch (Exception ex)
      {
        CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.ERROR, LogActionType.CSStart);
        CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.ERROR, LogActionType.CSStart);
        CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
        RetryRequest(LanreNor.DalvoniaErrorCodes.XmlParsingError);
      }
    }

    // Create Request for starting the cold storage restore job
    private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
    {
      XmlDocument oActionInfo = null;
      try
      {
        oActionInfo = xmlDocBuildActionHeader("MetaFunction", 1);
        XmlElement xEleAction = (XmlElement)oActionInfo.SelectSingleNode("OnlineApi/Action");
        if (xEleAction == null)
          throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

        XmlElement oClientXmlElement = oActionInfo.CreateElement("ClientXml");

        StringBuilder sInnerXML = new StringBuilder();
        sInnerXML.Append("<" + "Root" + ">");
        sInnerXML.Append("<" + "Settings" + ">");
        sInnerXML.Append("<" + "Action" + ">" + "StartRestoreCold" + "</" + "Action" + ">");
        sInnerXML.Append("<" + "AccountEmail" + "><![CDATA[" + oMachineInfo.AccountEmail + "]]></" + "AccountEmail" + ">");
        sInnerXML.Append("<" + "AccountPassWord" + "><![CDATA[" + oMachineInfo.AccountPassWord + "]]></" + "AccountPassWord" + ">");
        sInnerXML.Append("<" + "GUID" + "><![CDATA[" + oMachineInfo.MachineGUID + "]]></" + "GUID" + ">");

        if (_RestoreWorker.bIsColdStorageRestore)
        {
          // -1 is sent while no JobID has been received from a listing reply.
          string jobId = "-1";
          if (!string.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
            jobId = _RestoreWorker.sColdStorageJobID;
          sInnerXML.Append("<JobID><![CDATA[" + jobId + "]]></JobID>");

          StringBuilder ids = new StringBuilder();
          // Joins the IDs with "|", for example a, b, c become "a|b|c". Entries are unique, so
          // comparing with the last value only leaves out the separator after the final entry.
          if (_filesToAbort.Count > 0)
          {
            string last = _filesToAbort[_filesToAbort.Count - 1];
            foreach (string s in _filesToAbort)
            {
              ids.Append(s);
              if (s != last)
                ids.Append("|");
            }
          }
          sInnerXML.Append("<Skip><![CDATA[" + ids.ToString() + "]]></Skip>");
        }

        sInnerXML.Append("</" + "Settings" + ">");
        sInnerXML.Append("</" + "Root" + ">");
        oClientXmlElement.InnerXml = sInnerXML.ToString();

        xEleAction.AppendChild(oClientXmlElement);
      }
      catch (Exception ex)
      {
        CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.ERROR, LogActionType.CSStart);
      }

      return oActionInfo;
    }
    /// <summary>
    /// Builds one listing request for the current batch and page. Every path is sent as a hash, and
    /// the Action, Limit, JobID and Skip elements depend on whether this is a cold storage restore.
    /// </summary>
    private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo, bool isFolder)
    {
      XmlDocument oActionInfo = null;
      try
      {
        oActionInfo = xmlDocBuildActionHeader("MetaFunction", 1);
        XmlElement xEleAction = (XmlElement)oActionInfo.SelectSingleNode("OnlineApi/Action");
        if (xEleAction == null)
          throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

        XmlElement oClientXmlElement = oActionInfo.CreateElement("ClientXml");

        StringBuilder sInnerXML = new StringBuilder();
        sInnerXML.Append("<" + "Root" + ">");
        sInnerXML.Append("<" + "Settings" + ">");

        sInnerXML.Append(_RestoreWorker.bIsColdStorageRestore ? "<" + "Action" + ">" + "DownloadMultipleCold" + "</" + "Action" + ">" : "<" + "Action" + ">" + "Download" + "</" + "Action" + ">");
        sInnerXML.Append("<" + "AccountEmail" + "><![CDATA[" + oMachineInfo.AccountEmail + "]]></" + "AccountEmail" + ">");
        sInnerXML.Append("<" + "AccountPassWord" + "><![CDATA[" + oMachineInfo.AccountPassWord + "]]></" + "AccountPassWord" + ">");
        sInnerXML.Append("<" + "GUID" + "><![CDATA[" + oMachineInfo.MachineGUID + "]]></" + "GUID" + ">");

        // Index is the page number within the current batch, and Limit is the page size.
        sInnerXML.Append("<" + "Index" + "><![CDATA[" + _Index + "]]></" + "Index" + ">");
        sInnerXML.Append("<" + "Limit" + "><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString()) + "]]></" + "Limit" + ">");

        //add version number to the request in case of version restore
        if (_RestoreWorker.IsVersionRestore)
          sInnerXML.Append("<" + "V_Number" + "><![CDATA[" + _RestoreWorker.FileVersion.ToString() + "]]></" + "V_Number" + ">");

        if (_RestoreWorker.bIsColdStorageRestore) // add jobID and delta list to cs restore
        {
          string jobId = "-1";
          if (!string.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
            jobId = _RestoreWorker.sColdStorageJobID;
          sInnerXML.Append("<JobID><![CDATA[" + jobId + "]]></JobID>");

          StringBuilder ids = new StringBuilder();
          if (_filesToAbort.Count > 0)
          {
            string last = _filesToAbort[_filesToAbort.Count - 1];
            foreach (string s in _filesToAbort)
            {
              ids.Append(s);
              if (s != last)
                ids.Append("|");
            }
          }
          sInnerXML.Append("<Skip><![CDATA[" + ids.ToString() + "]]></Skip>");
        }

        // add isFolder tag to be used for hashing
        sInnerXML.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");

        // IsHash="1" marks the File entries below as hashes rather than plain paths.
        sInnerXML.Append("<" + "Files IsHash=\"1\"" + ">");
        string path;
        bool isStorage;
        foreach (KeyValuePair<string, bool> file in _ListfilesRequest)
        {
          if (string.IsNullOrEmpty(file.Key))
          {
            CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", LogActionStatus.ERROR, LogActionType.OtherTask);
            continue;
          }

          // Paths under either storage root are sent only for cold storage restores.
          if (file.Key.StartsWith(RestoreFileInfoItem.ColdStoragePath) || file.Key.StartsWith(RestoreFileInfoItem.StoragePath))
          {
            if (!_RestoreWorker.bIsColdStorageRestore)
              continue;
          }

          path = file.Key;
          if (!file.Value)
          {
            //Empty the list in the body of the request .. just add the index tag so the engine can pick the correct set of files
            if (_Index == 0)
            {
              // Normalised before hashing; for example, "C:\Data\a.txt" becomes "C/Data/a.txt",
              // and for cold storage the "ColdStoragePath/" prefix is then removed.
              path = path.Replace('\\', '/');
              path = path.Replace(":", "");
              if (_RestoreWorker.bIsColdStorageRestore && path.StartsWith(RestoreFileInfoItem.ColdStoragePath + "/"))
                path = path.Remove(0, RestoreFileInfoItem.ColdStoragePath.Length + 1);

              sInnerXML.Append("<File><![CDATA[" + HashGenerator.sComputeHashForString(path) + "]]></File>");
            }
          }
          else
          {
            // Folders are sent on every page, not only the first. A folder that is exactly one of
            // the storage roots (compared ignoring case) is sent as 0 instead of a hash.
            isStorage = false;
            path = path.Replace('\\', '/');
            path = path.Replace(":", "");
            if (_RestoreWorker.bIsColdStorageRestore)
            {
              if (path.StartsWith(RestoreFileInfoItem.ColdStoragePath + "/"))
                path = path.Remove(0, RestoreFileInfoItem.ColdStoragePath.Length + 1);
              else if (string.Compare(RestoreFileInfoItem.ColdStoragePath, path, true) == 0 || string.Compare(RestoreFileInfoItem.StoragePath, path, true) == 0)
                isStorage = true;
            }

            sInnerXML.Append("<File><![CDATA[" + (isStorage ? (0).ToString() : HashGenerator.sComputeHashForString(path).ToString()) + "]]></File>");
          }
        }
        sInnerXML.Append("</" + "Files" + ">");

        sInnerXML.Append("</" + "Settings" + ">");
        sInnerXML.Append("</" + "Root" + ">");
        oClientXmlElement.InnerXml = sInnerXML.ToString();

        xEleAction.AppendChild(oClientXmlElement);
      }
      catch (Exception ex)
      {
        CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.ERROR, LogActionType.CSStart);
      }

      return oActionInfo;
    }
    /// <summary>
    /// Accepts every policy node without checking it.
    /// </summary>
    public override bool bComparePolicy(XmlNode xNodeData)
    {
      return true;
    }
    #endregion
  }
}
