/*
 * Turns events raised by the online object into XML replies sent through vSendPipeMessage, for
 * de-duplication results, multi-file downloads, listings, deletes and machine status; errors go
 * through vSendErrorMessage instead. The handlers share the lstActionFiles dictionary, keyed by
 * file path (with a "|DeDup" suffix for de-duplication entries), and the per-action lists, and
 * they drop finished entries from both once the reply is built. Download and delete handlers
 * release their semaphores when a batch finishes. Separately, the file picks a throttle rate from
 * settings and a time window, removes queued uploads on request, and runs a 500 ms sampling loop
 * that reports transfer speed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Threading;
using System.Runtime.InteropServices;
using Dalvonia;
using System.Diagnostics;
using LanreNor;
using JalteTra;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents //Uploader
    {
        /// <summary>
        /// filesName, errorCode and sArrFilesIDz are read at the same index, so entry i of each
        /// describes the same file. Only DUPLICATE_FILE and DEDUPLICATION_FAILED build a reply
        /// fragment. Any other code builds nothing, but the finally block still removes that file's
        /// tracking entries.
        /// </summary>
        void onlineObject_CheckDeDuplicationComplete(String[] filesName, DalvoniaErrorCodes[] errorCode, String[] sArrFilesIDz)
        {
            // Fragments gather here for the whole batch, so each kind is sent at most once, as a
            // single message, from the finally block.
            StringBuilder sbFailedDdpFiles = new StringBuilder();
            StringBuilder sbCompletedFiles = new StringBuilder();

            //Decline all the Files when they are de-duplicated 
            OnlineFile oFoundFile = null;

            try
            {
                if (ologger != null)
                    ologger.LogToFile(" Check DeDuplication Complete Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::    Files Count :::--->  " + filesName.Length, LogActionStatus.Info, LogActionType.FileUpload);

                nInternalExceptionRetryCount = 0;

                for (int i = 0; i < filesName.Length; i++)
                {
                    if (!string.IsNullOrEmpty(filesName[i]))
                    {

                        // De-duplication entries carry the "|DeDup" suffix in lstActionFiles, so
                        // the same path can be tracked for another action at the same time without
                        // a key clash.
                        if (lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oFoundFile))
                        {
                            if (errorCode[i] == DalvoniaErrorCodes.DUPLICATE_FILE)
                            {
                                #region attach actual SQL for this file back
                                // The stored SQL is a list of base64 queries joined by
                                // sUploadQueriesSeperator. Each query is decoded, gets
                                // $$RedirectPath$$ replaced by FileDestination, is encoded again
                                // and is wrapped in its own <SQL> CDATA element. For example, two
                                // stored queries give two <SQL> elements, and empty pieces are
                                // dropped. When there is no SQL, sbQueries stays null and an empty
                                // string goes into the template.
                                String sqlQuery = oFoundFile.SQLQuery;
                                StringBuilder sbQueries = null;
                                //SQL is may empty, 
                                if (!string.IsNullOrEmpty(sqlQuery))
                                {
                                    sbQueries = new StringBuilder();
                                    String[] queries = sqlQuery.Split(new String[] { sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (String q in queries)
                                    {
                                        String response = sDecodeFrom64(q);
                                        response = response.Replace("$$RedirectPath$$", oFoundFile.FileDestination);
                                        sbQueries.Append("<SQL><![CDATA[");
                                        sbQueries.Append(sEncodeTo64(response));
                                        sbQueries.Append("]]></SQL>");
                                    }
                                }
                                #endregion
                                // A duplicate is reported as a finished upload: success true and
                                // NO_ERROR. The callback path is used when set, otherwise the file
                                // name, and the source is sent with the "|DeDup" suffix stripped.
                                sbCompletedFiles.Append(String.Format(XmlTemplates.UploadFileComplete,
                                        String.IsNullOrEmpty(oFoundFile.CallBackPath) ? sEncodeBase64(filesName[i]) : sEncodeBase64(oFoundFile.CallBackPath),
                                        oFoundFile.FileSource.Replace("|DeDup", ""), (sbQueries != null) ? sbQueries.ToString() : string.Empty, true, Convert.ToInt32(DalvoniaErrorCodes.NO_ERROR),
                                        oFoundFile.FileFlags,
                                        oFoundFile.IsSystemFile,
                                        oFoundFile.FileSize,
                                        oFoundFile.FileModifcationDate,
                                        filesName[i]));
                            }
                            else if (errorCode[i] == DalvoniaErrorCodes.DEDUPLICATION_FAILED)
                            {
                                // A failed check is reported with its numeric error code and the
                                // server file ID taken from sArrFilesIDz at the same index.
                                sbFailedDdpFiles.Append(String.Format(XmlTemplates.CheckDeDuplicationFailed,
                                       String.IsNullOrEmpty(oFoundFile.CallBackPath) ? sEncodeBase64(filesName[i].Replace("|DeDup", "")) : sEncodeBase64(oFoundFile.CallBackPath),
                                       sEncodeBase64(oFoundFile.FileName.Replace("|DeDup", "")),
                                       sEncodeBase64(oFoundFile.FileSource.Replace("|DeDup", "")),
                                       Convert.ToInt32(errorCode[i]),
                                       sArrFilesIDz[i]));

                                //Change the extension ,,, In order not to delete the file from  the HD

                                if (File.Exists(oFoundFile.FileName + ".GSxml"))
                                {
                                    // The rename happens only when no ._GSxml file exists yet,
                                    // because File.Move throws if the target exists. If both names
                                    // exist, the .GSxml file stays as it is. The later delete
                                    // targets only the .GSxml name, so a renamed file survives it.
                                    if (!File.Exists(oFoundFile.FileName + "._GSxml"))
                                        File.Move(oFoundFile.FileName + ".GSxml", oFoundFile.FileName + "._GSxml");
                                }
                                else
                                    if (ologger != null)
                                        ologger.LogToFile("Cannot Find the file ::: " + oFoundFile.FileName + ".GSxml", LogActionStatus.Info, LogActionType.General);

                            }
                        }
                        else
                        {
                            // A name with no "|DeDup" entry is matched against the de-duplication
                            // list by FileSource, without the suffix, and dropped there so it is
                            // not left pending.
                            if (ologger != null)
                                ologger.LogToFile("OM CheKDeDup Complete ::: Cannot Find the File ------>" + filesName[i] + "  in the generic List ,,,, Delete it from the CheckDeDupList", LogActionStatus.Fail, LogActionType.FileUpload);
                            lock (lstFilesToBeCheckedForDeDuplication)
                            {
                                OnlineFile onLineFile = lstFilesToBeCheckedForDeDuplication.Find(delegate(OnlineFile tmpFile)
                                                                          {
                                                                              return tmpFile.FileSource == filesName[i];
                                                                          });
                                if (onLineFile != null)
                                {
                                    if (ologger != null)
                                        ologger.LogToFile(" Delete it from the CheckDeDupList since it is not existed on Generic list", LogActionStatus.Fail, LogActionType.FileUpload);
                                    lstFilesToBeCheckedForDeDuplication.Remove(onLineFile);
                                }
                            }
                        }
                    }
                }
                if (ologger != null)
                    ologger.LogToFile(" End Processing CheckDeDuplication (CheckDeDuplicationComplete)::: list files count :: " + lstFilesToBeCheckedForDeDuplication.Count, LogActionStatus.Success, LogActionType.FileUpload);
            }
            catch (Exception ex2)
            {
                // An exception ends the loop for the rest of the batch. The finally block still
                // sends the fragments built so far and clears tracking for every name in the
                // batch.
                ologger.LogToFile("Error on CheckDeDuplicationComplete ! Continuing to next file.Ex Message :::" + ex2.Message + "      Ex StackTrace :: " + ex2.StackTrace, LogActionStatus.Fail, LogActionType.SysSpecs);
            }
            finally
            {
                // A reply is sent only when at least one fragment was built, so at this point the
                // inner length test always takes the non-empty branch.
                if (sbCompletedFiles.ToString() != string.Empty)
                {
                    ologger.LogToFile(" BEGIN SENDING COMPLETE (Compelted files ) USING PIPE", LogActionStatus.Info, LogActionType.FileUpload);
                    String response = String.Format(XmlTemplates.CompleteHeader, sGUID, nID,
                                (sbCompletedFiles.Length == 0 ? string.Empty : sbCompletedFiles.ToString()));
                    vSendPipeMessage(response, true);
                    ologger.LogToFile(" END SENDING COMPLETE (Compelted files ) USING PIPE", LogActionStatus.Success, LogActionType.FileUpload);
                }
                if (sbFailedDdpFiles.ToString() != string.Empty)
                {
                    ologger.LogToFile(" BEGIN SENDING COMPLETE (DeDuplicated files ) USING PIPE", LogActionStatus.Info, LogActionType.FileUpload);
                    String response = String.Format(XmlTemplates.CheckDeDuplicationFailedHeader,
                            sGUID, nID, (sbFailedDdpFiles.Length == 0 ? string.Empty : sbFailedDdpFiles.ToString()));
                    vSendPipeMessage(response, true);
                    ologger.LogToFile(" END SENDING COMPLETE (DeDuplicated files ) USING PIPE", LogActionStatus.Success, LogActionType.FileUpload);
                }

                // This cleanup runs for every name, whatever its code and whether or not the first
                // loop threw. Only DUPLICATE_FILE deletes the .GSxml file. A DEDUPLICATION_FAILED
                // file was renamed earlier, so it is not matched here. A failed delete is only
                // logged.
                for (int i = 0; i < filesName.Length; i++)
                {

                    //Remove the file from the Generic LIST
                    if (lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oFoundFile))
                    {
                        lock (lstActionFiles)
                        {
                            lstActionFiles.Remove(filesName[i] + "|DeDup");
                        }
                        lock (lstFilesToBeCheckedForDeDuplication)
                        {
                            lstFilesToBeCheckedForDeDuplication.Remove(oFoundFile);
                        }
                        if (errorCode[i] == DalvoniaErrorCodes.DUPLICATE_FILE)
                        {
                            try
                            {
                                File.Delete(oFoundFile.FileName + ".GSxml");
                            }
                            catch (Exception ex)
                            {
                                ologger.LogToFile("Error while Deleting the file from HD ::: " + oFoundFile.FileName + "Ex Message ::" + ex.Message, LogActionStatus.Fail, LogActionType.FileDelete);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The arrays are parallel by index. The whole batch is answered with one DownloadComplete
        /// reply that holds one &lt;File&gt; element (Path, Success, ErrorCode) per entry, in array
        /// order.
        /// </summary>
        void onlineObject_DownloadMultiFilesComplete(String[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] nServerFileSizes)
        {
            OnlineFile oFoundFile = null;
            System.Xml.XmlDocument xmlDoc = null;
            String sToSend = string.Empty;
            try
            {
                if (ologger != null)
                    ologger.LogToFile("BEGIN DownloadMultiFilesComplete Event ", LogActionStatus.Info, LogActionType.General);

                // The first path is the key for progress tracking, so only the batch's first file
                // is cleared from the current-progress field and from _DownloadProgressTable. If
                // filesName is empty, this indexing throws: the catch logs it, and the finally
                // block still runs and sends an empty string.
                String targetPath = filesName[0];

                if (this.sDownloadProgressedFilePath == targetPath)
                    this.sDownloadProgressedFilePath = string.Empty;

                lock (this._DownloadProgressTable)
                {
                    this._DownloadProgressTable.Remove(targetPath);
                }

                xmlDoc = xmlDocBuildResponse("DownloadComplete", sGUID, nID);
                XmlElement nodeResponseRoot = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
                for (int i = 0; i < filesName.Length; i++)
                {
                    XmlElement nodeFile = xmlDoc.CreateElement("File");
                    nodeResponseRoot.AppendChild(nodeFile);

                    XmlElement nodePath = xmlDoc.CreateElement("Path");
                    nodePath.InnerText = filesName[i];
                    nodeFile.AppendChild(nodePath);

                    XmlElement nodeSuccess = xmlDoc.CreateElement("Success");
                    nodeSuccess.InnerText = isSucceded[i].ToString();
                    nodeFile.AppendChild(nodeSuccess);

                    XmlElement nodeFileErrorCode = xmlDoc.CreateElement("ErrorCode");
                    nodeFileErrorCode.InnerText = Convert.ToInt32(errorCode[i]).ToString();
                    nodeFile.AppendChild(nodeFileErrorCode);

                    oFoundFile = null;
                    // The lookup runs before removal, so oFoundFile is still available for the
                    // link-list removal and the size change. Files that are not tracked still get
                    // a <File> element.
                    if (lstActionFiles.TryGetValue(filesName[i], out oFoundFile))
                    {
                        lock (oLockObject)
                        {
                            lstActionFiles.Remove(filesName[i]);
                            //Remove from the Filse added from link generation  
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oFoundFile) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                    lstFilesToBeDownloiadedFromLink.Remove(oFoundFile);
                            }
                        }
                    }

                    // The file's size is subtracted atomically, since other threads may update the
                    // same counter. For example, a total of 1000 becomes 700 after a 300-byte
                    // file.
                    if (oFoundFile != null)
                        System.Threading.Interlocked.Add(ref  TotalDownloadedSize, -oFoundFile.FileSize);

                    if (oFoundFile == null)
                    {
                        continue;
                    }
                }
                // sToSend is set only if every file was added without an exception. Otherwise it
                // stays empty for the send in the finally block.
                sToSend = xmlDoc.OuterXml;

            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogToFile("Error creating the Download complete message! Continuing to next file..... EX:::" + ex.Message, LogActionStatus.Fail, LogActionType.SysSpecs);
            }
            finally
            {
                try
                {
                    // Releasing the semaphore lets the next download batch in.
                    // SemaphoreFullException, thrown when the count is already at its maximum, is
                    // swallowed so that the rest of the finally block still runs.
                    oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException) { }

                if (ologger != null)
                    ologger.LogToFile("END DownloadMultiFilesComplete Event ", LogActionStatus.Success, LogActionType.General);

                // The completion signal is set once no link-generated downloads remain, or at once
                // when bDownloadAppended is true.
                if (lstFilesToBeDownloiadedFromLink.Count == 0 || bDownloadAppended)
                {
                    this.DownloadOperationCompletedSignal.Set();
                }

                vSendPipeMessage(sToSend, true);

                // Removal is keyed on Thread.CurrentThread, so it only takes effect if this
                // handler runs on the thread that was registered in oCurrentlyRunnigActionThreads.
                lock (oCurrentlyRunnigActionThreads)
                {
                    oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                }
            }
        }

        /// <summary>
        /// Builds a ListComplete reply with one Entry (Path, Size) per file, in list order, and
        /// sends it. Tracking lists are not touched.
        /// </summary>
        void onlineObject_PassListofFiles(List<Timeline.Online.OnlineHandlerBase.GSFile> lstFiels)
        {
            XmlDocument xmlDoc = xmlDocBuildResponse("ListComplete", sGUID, nID);
            XmlElement nodeResponseRoot = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            foreach (Timeline.Online.OnlineHandlerBase.GSFile oFile in lstFiels)
            {
                XmlElement nodeFileEntry = xmlDoc.CreateElement("Entry");
                nodeResponseRoot.AppendChild(nodeFileEntry);

                XmlElement nodeFilePath = xmlDoc.CreateElement("Path");
                nodeFilePath.InnerText = oFile.fileDestination;
                nodeFileEntry.AppendChild(nodeFilePath);

                XmlElement nodeFileSize = xmlDoc.CreateElement("Size");
                nodeFileSize.InnerText = oFile.fileSize + "";
                nodeFileEntry.AppendChild(nodeFileSize);
            }
            vSendPipeMessage(xmlDoc.OuterXml, true);
        }

        /// <summary>
        /// Builds one DeleteComplete reply for every reported file and drops each tracked file from
        /// lstActionFiles, lstFilesToBeDeleted and lstDeletedFilesNames, the last one by
        /// FileSource. The semaphore is released once per event, not once per file. Each file is
        /// logged with Fail status, whatever its result.
        /// </summary>
        private void onlineObject_DeleteCompleted(Dictionary<string, bool> lstDeltedFiels)
        {
            XmlDocument xmlDoc = xmlDocBuildResponse("DeleteComplete", sGUID, nID);
            XmlElement nodeResponseRoot = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            foreach (String sFileName in lstDeltedFiels.Keys)
            {
                if (ologger != null)
                    ologger.LogToFile("Delete Complete for the file ::: " + sFileName + "Succeded ::: " + lstDeltedFiels[sFileName], LogActionStatus.Fail, LogActionType.FileDelete);

                XmlElement nodeFile = xmlDoc.CreateElement("File");
                nodeResponseRoot.AppendChild(nodeFile);

                XmlElement nodePath = xmlDoc.CreateElement("Path");
                nodePath.InnerText = sFileName;
                nodeFile.AppendChild(nodePath);

                XmlElement nodeSuccess = xmlDoc.CreateElement("Success");
                nodeSuccess.InnerText = lstDeltedFiels[sFileName].ToString();
                nodeFile.AppendChild(nodeSuccess);

                OnlineFile oFoundFile = null;
                if (lstActionFiles.TryGetValue(sFileName, out oFoundFile))
                {
                    lock (lstActionFiles)
                    {
                        lstActionFiles.Remove(sFileName);
                    }
                    lock (lstFilesToBeDeleted)
                    {
                        lstFilesToBeDeleted.Remove(oFoundFile);
                    }
                    lock (lstDeletedFilesNames)
                    {
                        lstDeletedFilesNames.Remove(oFoundFile.FileSource);
                    }
                }
            }
            try
            {
                oDeleteSemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
            }
            vSendPipeMessage(xmlDoc.OuterXml, true);
        }

        private void onlineObject_ErrorOccurred(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            vSendErrorMessage(errorCode, sErrorMessage);
        }
        /// <summary>
        /// The downloaded file is deleted only while bAbort is set and the path exists. A failed
        /// delete is logged and not rethrown.
        /// </summary>
        private void onlineObject_DownloadAborted(String fileNames)
        {
            if (bAbort && File.Exists(fileNames))
            {
                try
                {
                    File.Delete(fileNames);
                }
                catch (Exception ex)
                {
                    ologger.LogToFile("UnAble to Delete the Download File After Aborting ::" + ex.Message, LogActionStatus.Fail, LogActionType.FileDelete);
                }
            }
        }
        /// <summary>
        /// Nothing is sent unless at least one flag is true, and only the true flags become
        /// elements, so a receiver treats a missing element as false. For example, a paused machine
        /// with no updates gives a single IsMachinePaused element holding "True".
        /// </summary>
        private void onlineObject_GetMachineInfoEvent(Timeline.Online.OnlineHandlerBase.MachineStatusInfo oMachineInfo)
        {
            bool bIsMachinePaused = oMachineInfo.IsMachinePaused;
            bool bIsMachineUpdated = oMachineInfo.IsMachineUpdate;
            bool isPolicyUpdated = oMachineInfo.IspolicyUpdate;

            if (bIsMachinePaused || bIsMachineUpdated || isPolicyUpdated)
            {
                XmlDocument xmlDoc = xmlDocBuildResponse("GetMachineInfo", sGUID, nID);
                XmlElement nodeResponseRoot = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");

                if (bIsMachinePaused)
                {
                    XmlElement nodeIsMachinePaused = xmlDoc.CreateElement("IsMachinePaused");
                    nodeIsMachinePaused.InnerText = bIsMachinePaused.ToString();
                    nodeResponseRoot.AppendChild(nodeIsMachinePaused);
                }

                if (bIsMachineUpdated)
                {
                    XmlElement nodeIsMachineUpdated = xmlDoc.CreateElement("IsMachineUpdate");
                    nodeIsMachineUpdated.InnerText = bIsMachineUpdated.ToString();
                    nodeResponseRoot.AppendChild(nodeIsMachineUpdated);
                }
                if (isPolicyUpdated)
                {
                    XmlElement nodeisPolicyUpdated = xmlDoc.CreateElement("IspolicyUpdate");
                    nodeisPolicyUpdated.InnerText = isPolicyUpdated.ToString();
                    nodeResponseRoot.AppendChild(nodeisPolicyUpdated);
                }

                vSendPipeMessage(xmlDoc.OuterXml, true);
            }
        }

        /// <summary>
        /// Under ThrottleLock, picks a rate in bytes and passes it to ThMonitor. Inside the
        /// throttle window, a forced cap above zero is lowered to the configured rate when that
        /// rate is smaller and not -1: a cap of 500000 with a configured 200000 gives 200000, and
        /// with a configured -1 gives 500000. Without a cap, the configured rate is used as it is.
        /// Outside the window, only a forced cap above zero throttles. A result of -1 turns
        /// throttling off.
        /// </summary>
        private void onlineObject_Throttle()
        {
            lock (ThrottleLock)
            {
                bool bShouldThrottle = false;
                int bytesNeeded = 0;
                if (bShouldRunTrottleNow())
                {
                    bShouldThrottle = true;

                    int tempSpeed = (int)_Settings._OnlineSettings.GetForcedCapSpeedinBytes();
                    if (tempSpeed > 0)
                    {
                        if (tempSpeed > _Settings._Configurations.ThrottleSpeedBytes && _Settings._Configurations.ThrottleSpeedBytes != -1)
                        {
                            bytesNeeded = _Settings._Configurations.ThrottleSpeedBytes;
                        }
                        else bytesNeeded = tempSpeed;
                    }
                    else bytesNeeded = _Settings._Configurations.ThrottleSpeedBytes;
                }
                else
                {
                    int tempSpeed = (int)_Settings._OnlineSettings.GetForcedCapSpeedinBytes();
                    if (tempSpeed > 0)
                    {
                        bShouldThrottle = true;
                        bytesNeeded = tempSpeed;
                    }
                }
                if (bytesNeeded == -1)
                {
                    bShouldThrottle = false;
                }

                if (bShouldThrottle)
                {
                    ThMonitor(Settings.GetInstance()._OnlineSettings.BufferSize, bytesNeeded);
                }
            }
        }

        /// <summary>
        /// Returns false when throttling is off, and true when it is on without a schedule. With a
        /// schedule, start and end are minutes of the day. When start is after end, the window
        /// wraps past midnight: for start 1320 and end 360, a time of 1380 gives true and 600 gives
        /// false. The current time has fractional minutes, so the equality checks match only at an
        /// exact boundary.
        /// </summary>
        private bool bShouldRunTrottleNow()
        {
            Settings _Settings = Dalvonia.Settings.GetInstance();
            bool bShouldThrottle = false;
            if (_Settings._Configurations.ThrottleEnabled)
            {
                if (_Settings._Configurations.EnableTimedThrottling)
                {
                    //If it is enable timed  throttling
                    //We need to check if the time now is between the start and end time 
                    int start = _Settings._Configurations.ThrottleStartTime;
                    int end = _Settings._Configurations.ThrottleEndTime;

                    double now = DateTime.Now.TimeOfDay.TotalMinutes;

                    if (now == start)
                        return true;

                    if (now == end)
                        return true;

                    if (start <= end)
                        return (now >= start && now <= end);
                    else
                        return !(now >= end && now <= start);
                }
                else
                {
                    bShouldThrottle = true;
                }
            }
            return bShouldThrottle;
        }


        /// <summary>
        /// For each given path, removes the first queued upload whose CallBackPath or VSSPath
        /// matches it, ignoring case. The break right after Remove stops the foreach before it
        /// enumerates the changed list, which would throw. Only one upload is removed per path.
        /// </summary>
        public void AbortFile(List<string> filePaths)
        {
            if (lstFilesToBeUploaded == null)
                return;
            foreach (String callBackpath in filePaths)
            {
                foreach (OnlineFile oFile in lstFilesToBeUploaded)
                {
                    if (string.Compare(oFile.CallBackPath, callBackpath, true) == 0)
                    {
                        lstFilesToBeUploaded.Remove(oFile);
                        break;
                    }
                    if (string.Compare(oFile.VSSPath, callBackpath, true) == 0)
                    {
                        lstFilesToBeUploaded.Remove(oFile);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Same matching as the list overload, for one path. Only the first matching upload is
        /// removed.
        /// </summary>
        public void AbortFile(string filePath)
        {
            if (lstFilesToBeUploaded == null)
                return;
            foreach (OnlineFile oFile in lstFilesToBeUploaded)
            {
                if (string.Compare(oFile.CallBackPath, filePath, true) == 0)
                {
                    lstFilesToBeUploaded.Remove(oFile);
                    break;
                }
                if (string.Compare(oFile.VSSPath, filePath, true) == 0)
                {
                    lstFilesToBeUploaded.Remove(oFile);
                    break;
                }
            }
        }
        /// <summary>
        /// Signals the speed loop to stop, then waits up to 5 s for the join, sleeps 1 s and polls
        /// for up to 10 more seconds. If the monitor thread is still alive after that, it is
        /// aborted. Any exception is swallowed, and the reference is cleared in every path that
        /// does not throw.
        /// </summary>
        public void AbortSpeed()
        {
            ///Release calculating speed
            try
            {
                if (_AbortSpeedCalculation != null)
                {
                    _AbortSpeedCalculation.Set();
                }

                if (_UploadBandWidthMonitorThread != null && _UploadBandWidthMonitorThread.IsAlive)
                {
                    _UploadBandWidthMonitorThread.Join(5000);
                }
                Thread.Sleep(1000);

                if (_UploadBandWidthMonitorThread != null && _UploadBandWidthMonitorThread.IsAlive)
                {
                    int nRetryCount = 0;
                    do
                    {
                        Thread.Sleep(1000);
                        nRetryCount++;
                    }
                    while (_UploadBandWidthMonitorThread.IsAlive && nRetryCount < 10);

                    if (_UploadBandWidthMonitorThread.IsAlive)
                    {
                        _UploadBandWidthMonitorThread.Abort();
                    }
                }
                _UploadBandWidthMonitorThread = null;

            }
            catch (Exception)
            {
            }
        }

        private void oBandWidthMonitor_Elapsed()
        {
            //Fix Issues with dot seprator , in countres , Set the Current Culture to Invariant
            try
            {
                // An empty culture name gives the invariant culture, so the speeds formatted into
                // SpeedInfo on this thread use '.' as the decimal separator.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
                // The counters are read here as a baseline, so the first delta measures only the
                // bytes moved after the thread started.
                dLastBytesSent = actualTotalUpload;
                dLastBytesRecived = actualDownloaded;
            }
            catch (Exception)
            {
                ologger.LogToFile("Failed to Create Performance Counter for the Process ", LogActionStatus.Fail, LogActionType.SysSpecs);
            }

            int nMiliSeconds = 500;

            // WaitOne doubles as the 500 ms tick. It returns true as soon as the abort event is
            // set, which ends the loop.
            while (!_AbortSpeedCalculation.WaitOne(nMiliSeconds))
            {
                try
                {
                    if (_AbortSpeedCalculation.WaitOne(0))
                        break;

                    if (enumCurrentAction == OnlineAction.Download && bDownloadAbort)
                        break;

                    double totalUploadBytesChanged = 0;
                    double downloadBytesChanged = 0;
                    // Deltas cover one 500 ms tick, so doubling them gives bytes per second. For
                    // example, 150000 bytes in a tick is stored as 300000.
                    totalUploadBytesChanged = actualTotalUpload - dLastBytesSent;
                    downloadBytesChanged = actualDownloaded - dLastBytesRecived;

                    dLastBytesSent = actualTotalUpload;
                    dLastBytesRecived = actualDownloaded;

                    // The upload queue holds at most one sample. Without throttling, only positive
                    // samples replace it, so the last non-zero speed stays in place while idle.
                    // With throttling, zero samples are stored too.
                    if (!_Settings._Configurations.IsThrottleEnabledNow)
                    {
                        if (totalUploadBytesChanged * 2.0 > 0)
                        {
                            lock (qUploadTimes)
                            {
                                if (_AbortSpeedCalculation.WaitOne(0))
                                    break;
                                if (qUploadTimes.Count > 0)
                                    qUploadTimes.Dequeue();

                                qUploadTimes.Enqueue(totalUploadBytesChanged * 2.0);
                            }
                        }
                    }
                    else
                    {
                        // when throttling is enabled, we want real time speed
                        lock (qUploadTimes)
                        {
                            if (_AbortSpeedCalculation.WaitOne(0))
                                break;
                            if (qUploadTimes.Count > 0)
                                qUploadTimes.Dequeue();

                            qUploadTimes.Enqueue(totalUploadBytesChanged * 2.0);
                        }
                    }

                    if (!_Settings._Configurations.IsThrottleEnabledNow)
                    {
                        if (downloadBytesChanged * 2.0 > 0)
                        {
                            lock (qDownloadTimes)    // on property gettr, dont change item until all pkg fetched
                            {
                                // The download queue grows while it holds 10 or fewer samples, so
                                // it reaches 11. From then on, ticks alternate: one removes the
                                // oldest sample and the next adds a new one, keeping the size
                                // between 10 and 11.
                                if (qDownloadTimes.Count <= 10)
                                    qDownloadTimes.Enqueue(downloadBytesChanged * 2.0);
                                else if (qDownloadTimes.Count > 0)
                                    qDownloadTimes.Dequeue();
                            }

                        }
                    }
                    else
                    {
                        // when throttling is enabled, we want real time speed
                        lock (qDownloadTimes) // on property get, don't change item until all pkg fetched
                        {
                            if (qDownloadTimes.Count <= 10)
                                qDownloadTimes.Enqueue(downloadBytesChanged * 2.0);
                            else if (qDownloadTimes.Count > 0)
                                qDownloadTimes.Dequeue();
                        }
                    }
                    // The speed report is built from the queues on every tick, including ticks
                    // that stored no new sample.
                    vSendPipeMessage(String.Format(XmlTemplates.SpeedInfo, sGUID, nID, this.dCalculateDownloadSpeed(), this.dCalculateUploadSpeed()), false);

                    if (_AbortSpeedCalculation.WaitOne(0))
                        break;

                    if (bOperationAborted)
                        break;
                }
                catch (Exception ex)
                {
                    // An exception inside a tick is logged, and the loop goes on to the next tick.
                    ologger.LogException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// The reference is set to null after Dispose, so a second call finds null and does
        /// nothing.
        /// </summary>
        public void vDispose()
        {
            if (onlineObject != null)
            {
                onlineObject.Dispose();
            }
            onlineObject = null;
        }
    }
}
