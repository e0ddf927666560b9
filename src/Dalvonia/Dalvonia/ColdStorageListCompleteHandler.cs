/*
 * Asks the server for the cold-storage files that are ready to restore, matches each returned file
 * against the worker's restore list, and sorts it into success and failed key sets. SetSettings
 * and SetWorker must be called before vSendOnlineHandlerRequest, which subscribes to oBririRo and
 * queues a settings document plus a ListCompletedCold action. The reply arrives in
 * oBririRo_MetaFunctionCompleteEvent, which records each file ID it sees in _ReceivedIDs. The next
 * request sends those IDs back in FileIDs, so each call acknowledges the previous batch. Callers
 * then read IsThereMore, the key getters and GetLastError for the outcome.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>
    /// This class handles all of the fetches for completed actions in coldstorage
    /// </summary>
    public class ColdStorageListCompleteHandler : OnlineHandlerBase
    {
        #region members
        /// <summary>
        /// Both dictionaries are used as sets: the value is always 0, and a key written twice
        /// collapses into one entry. Keys are the file IDs hashed from paths, the same IDs used for
        /// lookups in the worker's restore list.
        /// </summary>
        private Dictionary<ulong, int> _successKeys;
        private Dictionary<ulong, int> _failedKeys;
        /// <summary>
        /// Counts only files whose Path attribute is empty. Such files cannot be hashed to an ID,
        /// so they never reach either key set.
        /// </summary>
        private ulong _nFailedCount;
        /// <summary>
        /// Set by oBririRo_ErrorOccurred, both for transport errors and for a non-zero ErrorCode in
        /// a reply. ResetCounts does not clear it.
        /// </summary>
        private DalvoniaErrorCodes _LastError;
        #endregion


        #region Events / Delegates

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event ColdStorageListCompleteDelegate eventCSListFilesComplete;
        public event ColdStorageListErrorDelegate eventDownloadListFilesError;

        public delegate void ColdStorageListCompleteDelegate(DalvoniaErrorCodes code, List<ulong> SuccessKeys, List<ulong> FailedKeys, ulong nUnknownFailsCount, bool isThereMore);
        public delegate void ColdStorageListErrorDelegate(DalvoniaErrorCodes code);

        private delegate void SendRequestDel(MachineInfo info);
        private event SendRequestDel _delSendReq;
        #endregion

        #region others
        /// <summary>
        /// Starts true and is forced back to true before every request. It changes only when a
        /// parsed reply carries an IsThereMore attribute, so an error reply leaves it true.
        /// </summary>
        private bool _bIsThereMore = true;
        private Settings thisSettings;
        /// <summary>
        /// Holds the IDs taken from the last parsed reply. The next request sends this list back as
        /// the acknowledgment, so it must survive until then.
        /// </summary>
        private List<int> _ReceivedIDs = new List<int>();

        /// <summary>
        /// Supplies the restore list lookups, the restore-deleted-files option, chunk storage and
        /// the cold storage job ID used in the request.
        /// </summary>
        private RestoreWorkers _worker;//a class that holds all the info we need
        #endregion

        public ColdStorageListCompleteHandler()
        {
            // Wires the private send event to vSendOnlineHandlerRequest and starts with empty key
            // sets, a zero failure count and NoError.
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            _successKeys = new Dictionary<ulong, int>();
            _failedKeys = new Dictionary<ulong, int>();
            _nFailedCount = 0;
            _LastError = DalvoniaErrorCodes.NoError;
        }
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }
        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }
        /// <summary>
        /// Resets the lists and counts
        /// </summary>
        public void ResetCounts()
        {
            // Clears only the two key sets and the failure count. It leaves _LastError,
            // _ReceivedIDs and _bIsThereMore as they are.
            _successKeys.Clear();
            _failedKeys.Clear();
            _nFailedCount = 0;
        }
        public List<ulong> GetSuccessKeys()
        {
            // Copies the keys into a new list, so later parsing does not change a list already
            // handed out.
            return new List<ulong>(_successKeys.Keys);
        }
        public List<ulong> GetFailedKeys()
        {
            return new List<ulong>(_failedKeys.Keys);
        }
        public ulong GetFailedCount()
        {
            return _nFailedCount;
        }
        public DalvoniaErrorCodes GetLastError()
        {
            return _LastError;
        }
        /// <summary>
        /// Retrieves the last Complete IDs that were called
        /// </summary>
        /// <returns></returns>
        public List<int> GetLastCSIDs()
        {
            // Returns the field itself, not a copy, so the next parsed reply clears and refills
            // the list the caller holds.
            return _ReceivedIDs;
        }
        /// <summary>
        /// Check if server has more completed cold files to send or not
        /// </summary>
        /// <returns>True if there are more completed files to download</returns>
        public bool IsThereMore()
        {
            return _bIsThereMore;
        }
        public void SetLastReceivedIDs(List<int> lastrecieved)
        {
            // Copies the given list. This lets a caller seed the IDs to acknowledge, for example
            // from a previous run.
            _ReceivedIDs = new List<int>(lastrecieved);
        }
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Preconditions: both settings and worker must be set, because the request XML and the
            // reply parsing use them.
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");
            if (_worker == null)
                throw new Exception("No Worker is specified");

            _bIsThereMore = true;//just a safety measure
            // Removes the handlers before adding them, so repeated calls leave exactly one
            // subscription each. Removing a handler that is not subscribed does nothing in .NET.
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // The settings document goes first and the ListCompletedCold action second. The action
            // carries the IDs held in _ReceivedIDs at this moment.
            XmlDocument[] oxButtonDiagData ={ 
                                            xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                                             xDocCreateColdStorageListCompleteActionXML(oMachineInfo)};
            oBririRo.vPrepareActions(oxButtonDiagData, true);
        }
        #region event handlers
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Only records the code. No error event is raised here, so callers have to poll
            // GetLastError.
            _LastError = errorCode;
        }
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received cold storage complete response");
            // Cleared before parsing, so _ReceivedIDs holds only this reply's IDs. If parsing
            // stops early, the next request acknowledges nothing.
            _ReceivedIDs.Clear();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes responseError = DalvoniaErrorCodes.NoError;
                XmlNode xErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xErrorCode != null)
                {
                    // A non-zero ErrorCode stores the error and stops. The key sets stay unchanged
                    // and IsThereMore keeps its reset value of true.
                    responseError = (DalvoniaErrorCodes)Convert.ToInt32(xErrorCode.InnerText);
                    if (responseError != DalvoniaErrorCodes.NoError)
                    {
                        oBririRo_ErrorOccurred(responseError, "Error List CS");
                        return;
                    }
                }

                XmlNode xFiles = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (xFiles != null)//Should always be there
                {
                    // Compares case-insensitively, so "True" or "TRUE" also count as more files
                    // pending. Any other value means false.
                    if (xFiles.Attributes != null) _bIsThereMore = xFiles.Attributes.GetNamedItem("IsThereMore").Value.ToLower() == "true";
                }

                XmlNodeList xFileList = xFiles.SelectNodes("File");
                if (xFileList != null)
                {
                    if (xFileList.Count > 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Received new batch of ready files");
                    }
                    // Exceptions from the Flag, Status, URL or ID reads go to the outer catch and
                    // end the whole batch. Only the range parsing has its own catch, which affects
                    // just one file.
                    foreach (XmlNode xFileNode in xFileList)
                    {
                        string sFilePath = xFileNode.Attributes != null ? xFileNode.Attributes.GetNamedItem("Path").Value : "";

                        // Strips the literal "NETWORK" prefix before the path is hashed, so the ID
                        // matches the one used by the restore list.
                        if (sFilePath.StartsWith("NETWORK")) sFilePath = sFilePath.Remove(0, "NETWORK".Length);

                        // An empty path is counted in _nFailedCount and skipped before its ID is
                        // recorded, so that file is not acknowledged.
                        if (string.IsNullOrEmpty(sFilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            _nFailedCount++;
                            continue;
                        }

                        CoreStaticMembers.ologger.LogToFile("###### " + sFilePath + " ############");
                        bool skip = false;
                        bool success = true;
                        bool deleted = false;
                        bool unreachable = false;
                        FileFlags.FlagsNumbers flags = (FileFlags.FlagsNumbers)Convert.ToInt64(xFileNode.Attributes.GetNamedItem("Flag").Value);
                        // A deleted-flagged file is dropped only when restoring deleted files is
                        // turned off. Its ID is still recorded for acknowledgment below.
                        if ((flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted && !_worker.bRestoreDeletedFiles)
                        {
                            //the file is flagged as removed and deleted files are not restored
                            deleted = true;

                        }

                        string sStatus = string.Empty;
                        sStatus = xFileNode.Attributes != null ? xFileNode.Attributes.GetNamedItem("Status").Value : "";
                        // Status 2 marks the file failed but keeps processing it, so it still gets
                        // an ID, a URL and a failed key.
                        if (sStatus == "2")//failed
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed status from server for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            success = false;
                        }
                        else if (sStatus == "3")//unreachable
                        {
                            // Status 3 (unreachable) counts as success and also excuses a missing
                            // URL in the check below.
                            unreachable = true;
                            success = true;
                        }
                        string sStreamUrl = string.Empty;
                        sStreamUrl = xFileNode.Attributes != null ? xFileNode.Attributes.GetNamedItem("URL").Value : "";
                        // An empty URL fails the file unless it is unreachable. It is not skipped,
                        // so it still lands in the failed set.
                        if (string.IsNullOrEmpty(sStreamUrl) && !unreachable)
                        {
                            CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            success = false;
                        }

                        //we add the completed file ID no matter what, because if lets say malware is in the file, we need to let the server know that
                        //this file was in the computer and the user knows about it, so we don't put his job in a corrupt state
                        string sCSFileID = string.Empty;
                        sCSFileID = xFileNode.Attributes != null ? xFileNode.Attributes.GetNamedItem("ID").Value : "";
                        // A missing ID sets skip rather than continuing at once. The range
                        // attributes are still parsed and logged, then the file is dropped at the
                        // skip check.
                        if (string.IsNullOrEmpty(sCSFileID))
                        {
                            CoreStaticMembers.ologger.LogToFile("No ID specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            skip = true;
                        }
                        else
                        {
                            _ReceivedIDs.Add(Convert.ToInt32(sCSFileID));
                            // Deleted files leave here, after their ID was recorded but before any
                            // restore list change.
                            if (deleted) continue;
                        }

                        ulong uRangeStart = 0, uRangeEnd = 0;//this is set to 0 when no range is specified and we're required to download the whole file
                        try
                        {
                            string sRangeStart = xFileNode.Attributes != null ? xFileNode.Attributes.GetNamedItem("Start").Value : "";
                            if (string.IsNullOrEmpty(sRangeStart))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Start range specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            }
                            else//only if not null
                            {
                                // Convert.ToUInt64 throws on non-numeric or negative text. The
                                // inner catch below turns that into a failed file rather than a
                                // failed batch.
                                uRangeStart = Convert.ToUInt64(sRangeStart);
                            }

                            string sRangeEnd = xFileNode.Attributes != null ? xFileNode.Attributes.GetNamedItem("End").Value : "";
                            if (string.IsNullOrEmpty(sRangeEnd))
                            {
                                CoreStaticMembers.ologger.LogToFile("No End range specified for file: " + sFilePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Backup);
                            }
                            else//only if not null
                            {
                                uRangeEnd = Convert.ToUInt64(sRangeEnd);
                            }

                            // An inverted range is only logged. The values are still used below,
                            // where the chunk test decides what happens.
                            if (uRangeStart >= uRangeEnd && uRangeEnd != 0)
                            {
                                CoreStaticMembers.ologger.LogError("Specified ranges for file are invalid: " + sFilePath);
                                CoreStaticMembers.ologger.LogError(string.Format("Start range: {0}\t End Range: {1}", uRangeStart, uRangeEnd));
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed reading a required info for file: " + sFilePath);
                            CoreStaticMembers.ologger.LogException("File will be skipped");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            success = false;
                        }

                        // Reached only when the ID was missing. Such a file touches neither the
                        // restore list nor the key sets.
                        if (skip) continue;


                        //this is a source path id generation technique
                        bool bBlockIDgeneration = (flags & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel;
                        // Three cases: not block-level, or block-level with the source flag,
                        // hashes the path directly. Block-level without the source flag hashes the
                        // decimal text of the path hash again.
                        bool bBackupSourceID = (flags & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource;
                        ulong uID = 0;
                        if(!bBlockIDgeneration || bBackupSourceID)//!blockid || not blockid but source
                            uID = HashGenerator.sComputeHashForString(sFilePath);
                        else//blockid and not source
                        {
                            string blockID = HashGenerator.sComputeHashForString(sFilePath).ToString();
                            uID = HashGenerator.sComputeHashForString(blockID);
                        }
                        

                        //now update the result and move the files to the complete list

                        RestoreFileInfoItem info = _worker.GetItemInRestoreListByID(uID);
                        // Files not in the restore list, or with a zero flat size, are dropped
                        // without counting as success or failure.
                        if (info == null || info.FileSizeFlat == 0)
                        {
                            //the file was not identified correctly in restore list, skip it
                            continue;
                        }

                        bool bInfoIsValid = info != null;
                        bool skipFakeHere = false;//when a file has failed before, we don't call the complete function for it again, so we skip doing the fake stuff here
                        if (bInfoIsValid)
                        {
                            //first add the CSID for this file, we'll need it later
                            info.DownloadURL = sStreamUrl;
                            // The ID parsed cleanly here because files with a missing ID left at
                            // the skip check.
                            info.CSFileID = Convert.ToUInt64(sCSFileID);
                            // FakeComplete marks an unreachable file as completed without a
                            // download.
                            info.FakeComplete = unreachable;
                            if (unreachable)
                            {
                                success = true;//this ensures we'll consider the failed but unreachable file as success so it'll be marked for delete
                            }
                            // A ranged file whose restore already finished gets no new chunk and
                            // no success or failed key from this reply.
                            if (info.IsRangedFile && _worker.IsItemRestoreFinished(uID))
                            {
                                CoreStaticMembers.ologger.LogError(string.Format("File: {0} has already failed restore, we'll skip this chunk", info.FilePath));
                                skipFakeHere = true;
                            }
                        }

                        if (!skipFakeHere)
                        {
                            //do this only if the file was not a failed one, in case it was failed, the upper if would switch the mode to true and we skip it
                            if (bInfoIsValid)
                            {
                                //currently, we override the value in dictionary

                                ulong uIDforComplete = 0;//we have to update the ID here because we're gonna len the success list to the coldstoragehandler
                                // An item with an empty FilePath is logged and skipped, with no
                                // key recorded.
                                if (!string.IsNullOrEmpty(info.FilePath))//if there's no file path, we don't add it to the success dictionary, so it will be added to the failed one later
                                {
                                    bool bRangeChunkAdded = false;
                                    // An end of 0 means no range. A non-zero end makes this a
                                    // chunk candidate even when the start is 0.
                                    if (uRangeEnd != 0)//even uRangeStart==0 but RangeEnd!=0
                                    {
                                        // For FileSizeCompressed 1000, start 0 and end 499 gives a
                                        // chunk because 499 < 999. Start 500 and end 999 also
                                        // gives a chunk through the second clause. Start 0 and end
                                        // 999 covers the whole file, so no chunk is made.
                                        if (uRangeEnd < (info.FileSizeCompressed - 1) || (uRangeEnd <= (info.FileSizeCompressed - 1) && uRangeStart > 0))
                                        {
                                            info.IsRangedFile = true;

                                            
                                            //create a chunk.
                                            RestoreChunkInfo chunk = new RestoreChunkInfo();
                                            chunk.RangeStart = uRangeStart;
                                            chunk.RangeEnd = uRangeEnd;
                                            chunk.IsFinished = false;
                                            chunk.DownloadURL = sStreamUrl;

                                            //create a chunkID for the item
                                            ulong chunkID = HashGenerator.sComputeHashForString(string.Format("{0}{1}{2}", uID, uRangeStart, uRangeEnd));

                                            //store the chunk
                                            info.AddOrUpdateChunkInfo(chunkID, chunk);

                                            //insert it in the DB
                                            _worker.InsertChunkItemInDB(uID, chunkID, chunk);

                                            //store a reference to the chunk too
                                            _worker.AddChunkReference(chunkID, uID);

                                            CoreStaticMembers.ologger.LogToFile("File: " + sFilePath + " has a range download");
                                            CoreStaticMembers.ologger.LogToFile("Range Start: " + chunk.RangeStart + " >>> Range End: " + chunk.RangeEnd);
                                            bRangeChunkAdded = true;
                                        }
                                    }
                                    // A ranged item that gets no chunk in this reply is marked
                                    // failed, and its real ID is used as the completion key.
                                    if (!bRangeChunkAdded)//a file that was previously given a range download but has no range now is considered failed
                                    {
                                        if(info.IsRangedFile)
                                        {
                                            CoreStaticMembers.ologger.LogError("Error downloading file: " + sFilePath);
                                            CoreStaticMembers.ologger.LogError("The file was previously given a range download and then got removed");
                                            success = false;
                                            uIDforComplete = uID;
                                        }
                                    }

                                    // Saves the updated URL, CS file ID, fake-complete flag and
                                    // ranged state back into the worker's restore list.
                                    _worker.AddOrUpdateItemInRestoreList(uID, info, true);
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogError("File not found in restore list");
                                    CoreStaticMembers.ologger.LogError("File: " + sFilePath);
                                    CoreStaticMembers.ologger.LogError("##### Skipping file #####");
                                    continue;
                                }

                                // Non-ranged files use their own ID. Ranged files use
                                // uIDforComplete, which is the file ID only in the lost-range case
                                // and stays 0 otherwise.
                                ulong uCompleteID = info.IsRangedFile ? uIDforComplete : uID;
                                if (success)
                                {
                                    // The dictionary index overwrites any earlier entry, so an ID
                                    // seen again in a later batch stays a single key.
                                    _successKeys[uCompleteID] = 0;
                                }
                                else
                                {
                                    _failedKeys[uCompleteID] = 0;
                                }
                            }
                        }
                    }//end for each node

                }//end if file list
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing completed cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                //could have been a bad response for example ( 200 ok, with html error code)
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.RestoreXMLElementParsingError, "Failed parsing completed cold storage response");
            }
        }
        #endregion

        #region Create XML Actions
        private XmlDocument xDocCreateColdStorageListCompleteActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocColdListCompleteAction = null;
            try
            {
                String sGuid = Guid.NewGuid().ToString();
                // The header is built by the base class. The ClientXml element is attached only if
                // the header holds an OnlineApi/Action node.
                xDocColdListCompleteAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xActionElement = (XmlElement)xDocColdListCompleteAction.SelectSingleNode("OnlineApi/Action");

                XmlElement ClientXmlElement = xDocColdListCompleteAction.CreateElement("ClientXml");
                StringBuilder sb = new StringBuilder();

                sb.Append("<Root><Settings>");
                sb.Append("<Action>ListCompletedCold</Action>");
                // Values are wrapped in CDATA, so characters like < or & in them pass through
                // InnerXml unescaped.
                sb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sb.Append("<JobID><![CDATA[" + _worker.sColdStorageJobID + "]]></JobID>");//this is for redundancy, the job ID sent with the previous request is enough to identify it
                StringBuilder ids = new StringBuilder();
                foreach (int id in _ReceivedIDs)
                {
                    // IDs are joined with a pipe: [5, 7, 9] becomes "5|7|9", and an empty list
                    // sends an empty FileIDs element.
                    ids.Append(ids.Length == 0 ? id.ToString() : "|" + id);
                }
                sb.Append("<FileIDs><![CDATA[" + ids.ToString() + "]]></FileIDs>");
                sb.Append("</Settings></Root>");

                ClientXmlElement.InnerXml = sb.ToString();

                if (xActionElement != null)
                    xActionElement.AppendChild(ClientXmlElement);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The method still returns whatever document was built,
                // which is null if header creation threw.
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Wlogger);
            }
            return xDocColdListCompleteAction;
        }
        #endregion

        #region Applies Policy
        public override bool bComparePolicy(System.Xml.XmlNode xNodeData)
        {
            // Accepts every policy node unconditionally.
            return true;
        }
        #endregion
    }
}
