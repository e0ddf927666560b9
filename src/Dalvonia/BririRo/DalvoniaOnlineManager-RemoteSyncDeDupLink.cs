/*
 * Runs three queued online actions for DalvoniaOnlineManager: a remote sync that splits the
 * request XML into batches, a de-duplication check that sends file records in batches to a plugin
 * object, and a download of files from links with HTTP range resume. Each action creates its own
 * plugin object from oSettings only when missing, and all three share one oConnectionResumeTimer.
 * Loops call ResumeSignal.WaitOne between steps so a pause holds them. Finished actions report
 * back through vSendPipeMessage and decrement the shared iActionPending counter with Interlocked.
 * Downloads measure the remote size first, then stream to disk, retrying with waits taken from
 * GetWaitTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;

using LanreNor;
using System.Timers;
using JalteTra;
using Timeline.Online;
using Dalvonia;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using System.Net.NetworkInformation; 

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        // PRIVATE METHODS
        #region Private Methods


        /// <summary>
        /// Process the Remote Sync Request coming in the XML.
        /// </summary>
        private void vProcessRemoteSyncAction(object xmlDocRemoteSyncAction)
        {
            // An empty culture name gives the invariant culture, so numbers formatted into log
            // lines and the completion XML on this thread do not depend on the machine's regional
            // settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            // The flag makes a second call arriving while a remote sync is running return at once,
            // sending no completion message and leaving iActionPending untouched. The finally
            // block clears it on every exit from the try, including the early return when no
            // plugin object can be made.
            if (!bIsRemoteSyncRunnig)
            {
                bIsRemoteSyncRunnig = true;
                string strRemoteSyncRequestStatistics = string.Empty;
                // The argument arrives as object and is cast before the try block, so anything
                // other than an XmlDocument throws InvalidCastException here and no failure
                // message is sent.
                XmlDocument xmlDocDumy = (XmlDocument)xmlDocRemoteSyncAction;

                try
                {
                    bIsRemoteSyncAction = true;
                    // The timer is built once and shared by all three actions; it gets a
                    // one-minute interval and its Elapsed handler here but is not started in this
                    // method.
                    if (oConnectionResumeTimer == null)
                    {
                        oConnectionResumeTimer = new System.Timers.Timer();
                        oConnectionResumeTimer.Interval = 1000 * 60;
                        oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
                    }
                    // The plugin object is kept across calls and created only when missing, with
                    // its error and machine-info events wired once at creation. If creation fails,
                    // the method logs and returns without reporting to the service.
                    if (onlineObjectRemotyeSync == null)
                    {
                        onlineObjectRemotyeSync = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);
                        if (onlineObjectRemotyeSync != null)
                        {
                            onlineObjectRemotyeSync.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                          
                            onlineObjectRemotyeSync.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                        }

                        if (onlineObjectRemotyeSync == null)
                        {
                            if (ologger != null)
                                ologger.LogToFile("Cannot Create Online Object For Remote Sync Action", LogActionStatus.Error, LogActionType.WriteException);
                            return;
                        }
                        onlineObjectRemotyeSync.SetSettings(oSettings.PluginSettings);
                    }
                    
                    #region thisTreadPArameter
                    // The statistics string is the FromStart value, a pipe, then the UpdateRun
                    // value, with empty text for a missing node. For FromStart 5 and UpdateRun 2
                    // it is "5|2"; with both nodes absent it is "|", so splitting on the pipe
                    // always yields two parts for the later [0] and [1] reads.
                    strRemoteSyncRequestStatistics = xmlDocDumy.SelectSingleNode("OnlineApi/Action/FromStart") == null ? 
                                                                        string.Empty : xmlDocDumy.SelectSingleNode("OnlineApi/Action/FromStart").InnerText ;
                    strRemoteSyncRequestStatistics += "|" + (xmlDocDumy.SelectSingleNode("OnlineApi/Action/UpdateRun") == null ?
                                                                       string.Empty : xmlDocDumy.SelectSingleNode("OnlineApi/Action/UpdateRun").InnerText);
                    // After the append above the string always holds a pipe, so it is never empty
                    // here and both Split indexes are in range.
                    if (ologger != null)
                       ologger.LogToFile("Readinfg FromStart Tag from RemoteSync Request XM ::: value :::"+ ( (strRemoteSyncRequestStatistics != string.Empty) ? strRemoteSyncRequestStatistics.Split('|')[0] : "  "), LogActionStatus.Error, LogActionType.None);

                    if (ologger != null)
                       ologger.LogToFile("Readinfg UpdateRun Tag from RemoteSync Request XM ::: value :::" + ((strRemoteSyncRequestStatistics != string.Empty) ? strRemoteSyncRequestStatistics.Split('|')[1] : "  "), LogActionStatus.Error, LogActionType.None);
                   
                    #endregion


                    // Requests are grouped into batches of at most 100 Request elements; each
                    // batch becomes one key in DicRemoteSyncRequests, wrapped in a Requests
                    // element.
                    int nRemoteSyncRequestsChunkSize = 100;
                    XmlNodeList OrigReq = xmlDocDumy.SelectNodes("OnlineApi/Action/Requests/Request");
                    if (ologger != null)
                        ologger.LogToFile("DUMPING Remote Sync to DISK :::: " + OrigReq.Count, LogActionStatus.None, LogActionType.None);
                    // Up to 100 requests are queued as the original Requests element unchanged,
                    // attributes included, rather than rebuilt.
                    if (OrigReq.Count <= nRemoteSyncRequestsChunkSize)
                    {
                        string sRequest = xmlDocDumy.SelectSingleNode("OnlineApi/Action/Requests").OuterXml;
                        // Keying the dictionary by the batch XML drops a batch whose exact text is
                        // already queued; the value carries the statistics string.
                        if (!DicRemoteSyncRequests.ContainsKey(sRequest))
                            DicRemoteSyncRequests.Add(sRequest, strRemoteSyncRequestStatistics);
                    }
                    else
                    {
                        // remindar is never negative, so the tail block after the loop always runs
                        // and emits whatever follows the last full batch.
                        int remindar = OrigReq.Count % nRemoteSyncRequestsChunkSize;

                        StringBuilder sBuilder = new StringBuilder();
                        int number = 0;
                        // A batch is flushed each time y reaches a multiple of 100, covering
                        // indexes number*100 up to y-1. For 250 requests, y=100 flushes 0-99,
                        // y=200 flushes 100-199, and the tail block flushes 200-249. For exactly
                        // 200, the loop flushes only 0-99 and the tail block flushes 100-199.
                        for (int y = 0; y < OrigReq.Count; y++)
                        {
                            // Waiting on ResumeSignal for every index lets a pause stop batching
                            // between single requests, not just between batches.
                            ResumeSignal.WaitOne();
                           
                            if (y % nRemoteSyncRequestsChunkSize == 0 && y != 0)
                            {
                                int indexs = 0;
                                for (int k = number * nRemoteSyncRequestsChunkSize; k < y; k++)
                                {
                                    sBuilder.Append(OrigReq[k].OuterXml);
                                    indexs++;
                                }
                                if (!DicRemoteSyncRequests.ContainsKey("<Requests>" + sBuilder.ToString() + "</Requests>"))
                                    DicRemoteSyncRequests.Add("<Requests>" + sBuilder.ToString() + "</Requests>", strRemoteSyncRequestStatistics);

                                number++;
                                // A fresh builder per batch keeps the next key from carrying the
                                // previous batch's requests.
                                sBuilder = null;
                                sBuilder = new StringBuilder();
                            }
                        }
                        if (remindar >= 0)
                        {
                            int indexs = 0;
                            for (int k = number * nRemoteSyncRequestsChunkSize; k < OrigReq.Count; k++)
                            {
                                sBuilder.Append(OrigReq[k].OuterXml);
                                indexs++;
                            }
                            number++;
                            if (!DicRemoteSyncRequests.ContainsKey("<Requests>" + sBuilder.ToString() + "</Requests>"))
                                DicRemoteSyncRequests.Add("<Requests>" + sBuilder.ToString() + "</Requests>", strRemoteSyncRequestStatistics);

                            sBuilder = null;
                            sBuilder = new StringBuilder();
                        }
                    }

                    if (ologger != null)
                        ologger.LogToFile("END DUMPING Remote Sync to DISK :::: " + OrigReq.Count, LogActionStatus.Complete, LogActionType.None);

                    if (ologger != null)
                        ologger.LogToFile("Total Number of Files for Remote Sync :::: " + OrigReq.Count, LogActionStatus.Error, LogActionType.None);

                    // A final wait before sending lets a pause taken during batching hold the send
                    // phase too.
                    ResumeSignal.WaitOne();                   
                    int count = 0;
                    // The keys are copied to an array first because entries are removed from the
                    // dictionary as requests succeed in the retry pass, and changing a Dictionary
                    // while enumerating its keys throws.
                    string[] arrRequests = new string[DicRemoteSyncRequests.Keys.Count];
                    DicRemoteSyncRequests.Keys.CopyTo(arrRequests, 0);
                    // count is the 1-based position of the batch, passed to vSendRemoteSyncRequest
                    // with the shared plugin object and the statistics string.
                    foreach (string sRequest in arrRequests)
                    {
                        count++;
                        vSendRemoteSyncRequest(sRequest, onlineObjectRemotyeSync, count,strRemoteSyncRequestStatistics);
                    }
                    if (ologger != null)
                        ologger.LogToFile("Checking the faild Request with  .... Count ::: "+DicRemoteSyncRequests.Count, LogActionStatus.Error, LogActionType.None);

                    // Whatever keys are left after the first pass get exactly one more attempt,
                    // made directly on the plugin object; a key is removed only when
                    // RemoteSyncRequest returns true.
                    if (DicRemoteSyncRequests.Count > 0)
                    {
                        string[] arrRetryRequests = new string[DicRemoteSyncRequests.Keys.Count];
                        DicRemoteSyncRequests.Keys.CopyTo(arrRetryRequests, 0);
                        foreach (string sRequest in arrRetryRequests)
                        {
                            ResumeSignal.WaitOne();
                            string strOutXml = string.Empty;
                            DalvoniaErrorCodes nErrorCode;
                            bool retSync = onlineObjectRemotyeSync.RemoteSyncRequest(sRequest, out nErrorCode, out strOutXml);
                            if (ologger != null)
                                ologger.LogToFile("Recieving Remote Sync Result from Component (After Retry )  Operation Result ::: " + retSync +"  Error Code :::  "+nErrorCode+"  Result XML :::  "+ strOutXml , LogActionStatus.Error, LogActionType.None);                            

                            if (retSync)
                                DicRemoteSyncRequests.Remove(sRequest);
                        }
                        arrRetryRequests = null;      
                    }
                    


                    string sCompRemoteSyncResponse = String.Empty;
                    // The completion message reports "True" only when every batch has left the
                    // dictionary; one remaining batch makes it "False". Both forms pass the two
                    // statistics parts as the last two format arguments.
                    if (DicRemoteSyncRequests.Count == 0)
                        sCompRemoteSyncResponse = string.Format(XmlTemplates.RemoteSyncComplete, this.sGUID, this.nID, "True", strRemoteSyncRequestStatistics.Split('|')[0], strRemoteSyncRequestStatistics.Split('|')[1]); 
                    else
                        sCompRemoteSyncResponse = string.Format(XmlTemplates.RemoteSyncComplete, this.sGUID, this.nID, "False", strRemoteSyncRequestStatistics.Split('|')[0], strRemoteSyncRequestStatistics.Split('|')[1]);     

                    vSendPipeMessage(sCompRemoteSyncResponse, true);                    

                    if (ologger != null)
                        ologger.LogToFile("Sending RemoteSync Complete Response to the Service ::::   " + sCompRemoteSyncResponse, LogActionStatus.Error, LogActionType.None);
                    
                    arrRequests = null;

                    // The pending-action counter is decremented here on success and in the catch
                    // block on failure, so each run that reaches either decrements it once; the
                    // early return above does neither.
                    Interlocked.Decrement(ref iActionPending);
                }
                catch (Exception ex) 
                {                  
                    if (ologger != null)
                        ologger.LogToFile("REMOTE SYNC ECXEPION " + ex.Message, LogActionStatus.Error, LogActionType.None);                    
                    // Appending a pipe guarantees two parts even when the exception came before
                    // the statistics string was built: an empty string becomes "|" and splits into
                    // two empty parts, while "5|2|" still yields "5" and "2" at indexes 0 and 1.
                    string[] arrStatsParts = (strRemoteSyncRequestStatistics + "|").Split('|');
                    vSendPipeMessage(string.Format(XmlTemplates.RemoteSyncComplete, this.sGUID, this.nID, "False", arrStatsParts[0], arrStatsParts[1]), true);
                    Interlocked.Decrement(ref iActionPending);
                }
                finally
                {
                    xmlDocRemoteSyncAction = null;
                    xmlDocDumy = null;
                    // Clearing the dictionary on every exit keeps batches from a failed run out of
                    // the next request; the running flag is reset last, after the cleanup.
                    DicRemoteSyncRequests.Clear();
                    System.GC.Collect();
                    bIsRemoteSyncRunnig = false;
                }
            }
        }

        

        /// <summary>
        /// Process the CheckDeDeDuplication Action request Coming in the XML.
        /// </summary>
        private void vProcessCheckDeDuplicationAction()
        {
            // Bit 0x40000 of FileFlags is the one bit this method recomputes for each
            // non-thumbnail file.
            const uint nHotCloudItemFlag = 0x40000;
            bool bNoFilesToCheck = false;
            
            // The error flag is reset at the start so only errors from this run count; after every
            // DeDuplicationCheck call a set flag makes the method return at once, without the
            // completion message or any counter decrement.
            bOnlineErrorOccured = false;
            bIsDeDupAction = true;
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 1000 * 60;
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            // With no network the method reports NoNetworkConnection, then blocks on ResumeSignal
            // and goes on once it is set, without checking the network again.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.NoNetworkConnection, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();
            }
            // The whole list is sent again in full while bOperationPaused is still set after a
            // pass; the loop ends when a pass finishes unpaused or the list is null or empty.
            while (true)
            {
                // The de-dup plugin object is created once and reused; unlike the remote sync
                // object it also gets user-flag, de-dup result and deleted-from-web handlers, and
                // its settings are applied only after those handlers are attached.
                if (onlineObjectCheckDup == null)
                {
                    onlineObjectCheckDup = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjectCheckDup != null)
                    {
                        onlineObjectCheckDup.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                       
                        onlineObjectCheckDup.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                        onlineObjectCheckDup.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                    }

                    if (onlineObjectCheckDup == null)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Cannot Create Online Object For Check De-Debuplication Action", LogActionStatus.Error, LogActionType.WriteException);
                        return;
                    }
                    
                    onlineObjectCheckDup.FilesDeDuplicationCheck += new OnlineHandlerBase.DeDuplicationCheckDelegate(onlineObject_CheckDeDuplicationComplete);
                    
                    onlineObjectCheckDup.DeletedfilesFromWebEvent += new OnlineHandlerBase.DeletedFilesFromWebDelegate(onlineObject_DeletedfilesFromWebEvent);
                    
                    onlineObjectCheckDup.SetSettings(oSettings.PluginSettings);
                }
                
                #region old Golden Code
                if (lstFilesToBeCheckedForDeDuplication != null && lstFilesToBeCheckedForDeDuplication.Count > 0)
                {

                    OnlineHandlerBase.GSFile[] files = new OnlineHandlerBase.GSFile[lstFilesToBeCheckedForDeDuplication.Count];

                    int index = 0;
                    // Iterating over a ToArray snapshot keeps the enumeration valid if the list
                    // changes meanwhile, but the files array is sized from the count read just
                    // before, so the list must not grow between the two reads.
                    foreach (OnlineFile lstfile in lstFilesToBeCheckedForDeDuplication.ToArray())
                    {
                        OnlineHandlerBase.GSFile file = new OnlineHandlerBase.GSFile();
                        // The "|DeDup" marker is stripped from the source path that is sent; the
                        // OnlineFile itself keeps it.
                        file.fileSource = lstfile.FileSource.Replace("|DeDup", "");
                        file.fileDestination = lstfile.FileDestination;
                        file.fileSize = lstfile.FileSize;
                        file.fileUnCompressedSize = lstfile.FileUnCompressedSize;
                        file.fileCompressedSize = lstfile.FileCompressedSize;
                        file.fileCost = lstfile.FileCost;
                        file.fileHash = lstfile.FileHash;
                        file.lModificationDate = lstfile.FileModifcationDate;
                        file.IsThumbnail = lstfile.IsThumbnailFile;
                        // For non-thumbnails the hot bit is read, passed through
                        // Settings.ValidateColdStorageitem, and written back to the OnlineFile
                        // before being copied, so the queued item keeps the adjusted flags.
                        // Thumbnails keep their flags as queued.
                        if (!file.IsThumbnail)
                        {
                            bool isHotItem = (lstfile.FileFlags & nHotCloudItemFlag) == nHotCloudItemFlag;
                            isHotItem = Settings.ValidateColdStorageitem(isHotItem);
                            if (isHotItem)
                                lstfile.FileFlags |= nHotCloudItemFlag;
                            else
                                lstfile.FileFlags &= ~nHotCloudItemFlag;
                        }
                        file.nFileFlags = lstfile.FileFlags;
                        file.smallThumbHash = lstfile.SmallThumbHash;
                        file.exifDataAsXML = lstfile.ExifInfostringsAsXML;
                        file.nFilesAttributes = lstfile.FilesAttributes;
                        file.largeThumbHash = lstfile.LargeThumbHash;

                        files[index] = file;
                        index++;

                    }

                    // Files go out in batches of 50, and fewer than 50 are sent in one call. For
                    // 120 files, remindar is 2, so files 0-49 and 50-99 go as full batches; since
                    // 120 % 50 is 20, the tail batch sends files 100-119 using x, which is 2 after
                    // the loop. Exactly 50 files take the else branch and send one full batch with
                    // no tail.
                    int chunkSize = 50;
                    if (chunkSize > files.Length)
                    {
                        onlineObjectCheckDup.DeDuplicationCheck(files);
                        if (bOnlineErrorOccured)
                            return;
                    }
                    else
                    {
                        int remindar = files.Length / chunkSize;
                        bool remindar2 = (files.Length % chunkSize == 0 ? false : true);
                        int x = 0;
                        for (x = 0; x < remindar; x++)
                        {
                            // Abort and the pause signal are checked before each batch, so a stop
                            // takes effect between calls, never within one.
                            if (bAbort) return;
                            ResumeSignal.WaitOne();
                            OnlineHandlerBase.GSFile[] _files = new OnlineHandlerBase.GSFile[chunkSize];
                            for (int y = 0; y < chunkSize; y++)
                                _files[y] = files[y + (x * chunkSize)];

                            onlineObjectCheckDup.DeDuplicationCheck(_files);
                            if (bOnlineErrorOccured)
                                return;
                        }

                        if (remindar2)
                        {
                            if (bAbort) return;
                            ResumeSignal.WaitOne();
                            OnlineHandlerBase.GSFile[] _files = new OnlineHandlerBase.GSFile[files.Length % chunkSize];
                            for (int y = 0; y < files.Length % chunkSize; y++)
                            {
                                _files[y] = files[chunkSize * x + y];
                            }
                            onlineObjectCheckDup.DeDuplicationCheck(_files);
                            if (bOnlineErrorOccured)
                                return;
                        }
                    }
                    // After all batches, an abort ends the method without reporting; a pause set
                    // during the pass sends the loop round to resend the whole list.
                    ResumeSignal.WaitOne();
                    if (bAbort)
                        return;
                    if (bOperationPaused)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Not Completed 'Check DeDup encounterd ...'", LogActionStatus.Error, LogActionType.None);
                    }
                    else
                        break;
                }
                else
                {
                    // With nothing to check the loop exits straight away, and the first counter
                    // decrement below is skipped.
                    bNoFilesToCheck = true;
                    break;
                }
                #endregion
            }
            
            // When files were checked, iActionPending is decremented here and again after the
            // completion message, two decrements for one run; an empty list gives only the second.
            if (!bNoFilesToCheck)
                Interlocked.Decrement(ref iActionPending);
            
            // The completion message is sent three seconds after the checks finish, and is sent
            // even when the list was empty.
            Thread.Sleep(3000);
            if (ologger != null)
                ologger.LogToFile("Sending Check DeDup Queue Complete Response to the Service :: ", LogActionStatus.None, LogActionType.WriteFile);
            
            string sCheckDeDup_CompCheck = string.Format(XmlTemplates.CheckDeDupQueueComplete, this.sGUID, this.nID);
            
            vSendPipeMessage(sCheckDeDup_CompCheck, true);
            Interlocked.Decrement(ref iActionPending);
        }


        /// <summary>
        /// Process  Download From Link Action.
        /// </summary>
        private void vProcessDownloadFromLink()
        {
            // The invariant culture again keeps formatting in this action independent of the
            // machine's locale.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");

            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 1000 * 60;
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            
            #region priviousCode
            // Each queued link is downloaded in turn from a snapshot of the list, waiting on
            // ResumeSignal before each one; every entry is passed file ID 0 and bSmallFile false.
            bIsDownloadFromLinkAction = true;
            if (ologger != null)
                ologger.LogToFile("Enter ProcessDownloadFromLink Function", LogActionStatus.None, LogActionType.None);
            foreach (OnlineFile lstfile in lstFilesToBeDownloiadedFromLink.ToArray())
            {
                ResumeSignal.WaitOne();
                vDownloadFromLink(lstfile.FileSource, lstfile.FileDestination, 0, false);
            }

            // If the list is not empty after the pass, the method calls itself and runs the whole
            // pass again. This method never removes entries, so the loop ends only when other code
            // empties lstFilesToBeDownloiadedFromLink.
            while (lstFilesToBeDownloiadedFromLink.Count > 0)
            {
                if (ologger != null)
                    ologger.LogToFile("Not Completed 'Download From Link files encounterd ...'", LogActionStatus.None, LogActionType.None);
                vProcessDownloadFromLink();
            }
            
            if (ologger != null)
                ologger.LogToFile("Exit ProcessDownloadFromLink Function", LogActionStatus.None, LogActionType.None);
            #endregion
        }

        /// <summary>
        /// Sets the Range header by reflection, calling the non-public SetAddVerified method of
        /// WebHeaderCollection, because Range is a restricted header on HttpWebRequest that the
        /// public Add rejects. For start 1000 and end 5000 the value is "bytes=1000-5000". If the
        /// method is not found, the header stays unset and nothing signals it.
        /// </summary>
        private static void AddRangeHeaderHack(WebHeaderCollection headers, long start, long end)
        {
            Type type = headers.GetType();

            MethodInfo info = type.GetMethod("SetAddVerified", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            string val = string.Format("bytes={0}-{1}", start, end);
            if (ologger != null)
                ologger.LogToFile("Range Header Value: " + val);
            if (info != null)
                info.Invoke(headers, new object[] { "Range", val });
        }

        /// <summary>
        /// Returns the Content-Length of a plain GET to the URI, or -1 when the request throws. A
        /// response without a length reports ContentLength -1, which becomes ulong.MaxValue and
        /// casts back to -1, so callers see -1 then too; 0 means the server reported an empty body.
        /// </summary>
        private long GetRemoteFileSize(string URI)
        {
            ulong fileSize = 0;
            HttpWebRequest request = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(URI);
                // Only the headers are used: disposing the response closes it without reading the
                // body, and the request is aborted afterwards.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    fileSize = (ulong)response.ContentLength;
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogException("Failed getting file size for: " + URI + "\nExceptionMessage: " + ex.Message);
                return -1;
            }
            if (request != null)
            {
                try
                {
                    request.Abort();
                    request = null;
                }
                catch (Exception) { }
            }
            return (long)fileSize;
        }

        /// <summary>
        /// Maps a retry count to a wait in milliseconds that cycles every five tries: 10, 30, 60,
        /// 180 and 300 seconds. For retry 7, 7 % 5 is 2, giving 60 seconds; retry 5 starts over at
        /// 10 seconds. A negative count gives a negative remainder and falls to the default of 10
        /// seconds.
        /// </summary>
        private int GetWaitTime(int retryCount)
        {
            int i = retryCount % 5;
            switch (i)
            {
                case 0:
                    return 10000;//10 Seconds
                case 1:
                    return 30000;//30 Seconds
                case 2:
                    return 60000;//60 Seconds
                case 3:
                    return 180000;//180 Seconds
                case 4:
                    return 300000;//300 Seconds
                default:
                    return 10000;//10 Seconds
            }
        }

        /// <summary>
        /// Downloads sSource to sDestination over HTTP, resuming from the bytes already written via
        /// a Range header when the server allows it. Outcomes are reported through
        /// vSendCompleteForDownloadFromLink with NoError, AbortedByUser or Forbidden, or through
        /// vSendErrorMessage from the general catch. lFileID and bSmallFile are only passed on to
        /// the progress and completion calls.
        /// </summary>
        private void vDownloadFromLink(string sSource, string sDestination, ulong lFileID, bool bSmallFile)
        {
            int nRetryCount = 0;
            DateTime updateTime = DateTime.Now;
            ulong nOffset = 0;
            bool bNeedRetry = false;
            bool isFileResumable = false;

            long fileSize = 0;
            int retryFileSizeCount = 0;
            // Up to 10 attempts are made to learn the size, and only a positive size marks the
            // file resumable and ends the loop. Ten failures sleep 10+30+60+180+300 seconds twice
            // over, 1160 seconds in all, before the download is tried anyway with fileSize 0 or -1
            // and isFileResumable false.
            do
            {
                if (bDownloadAbort)
                {
                    onlineObject_DownloadAborted(sDestination);
                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.AbortedByUser, false, 0, bSmallFile);
                    return;
                }
                fileSize = GetRemoteFileSize(sSource);

                if (fileSize > 0)
                {
                    isFileResumable = true;
                    break;
                }
                else
                {
                    isFileResumable = false;
                    Thread.Sleep(GetWaitTime(retryFileSizeCount));
                    retryFileSizeCount++;
                }
            } while (isFileResumable == false && retryFileSizeCount < 10);
            if (ologger != null)
            {
                ologger.LogToFile("File Size: " + fileSize);
                ologger.LogToFile("Is File Resumable: " + isFileResumable);
            }

            // The outer loop stops once nRetryCount reaches 10, but the inner loop keeps retrying
            // while a retry is needed and the count is below 50; both loops share the one counter.
            do
            {
                HttpWebRequest request = null;

                try
                {
                    bNeedRetry = false;
                    do
                    {
                        try
                        {
                            // Once any retry has happened, a file that is not resumable is
                            // abandoned with Forbidden rather than downloaded again from the
                            // start.
                            if (nRetryCount > 0 && !isFileResumable)
                            {
                                onlineObject_DownloadAborted(sDestination);
                                vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Forbidden, false, 0, bSmallFile);
                                return;
                            }
                            if (bDownloadAbort)
                            {
                                onlineObject_DownloadAborted(sDestination);
                                vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.AbortedByUser, false, 0, bSmallFile);
                                return;
                            }

                            // Each retry re-reads the remote size: a positive size updates
                            // fileSize and makes the file resumable again, -1 (the request failed)
                            // lets the attempt go ahead, and any other value, such as 0, aborts
                            // with Forbidden.
                            if (nRetryCount > 0)
                            {
                                long tempFileSize = GetRemoteFileSize(sSource);
                                if (tempFileSize > 0)
                                {
                                    fileSize = tempFileSize;
                                    isFileResumable = true;
                                }
                                else if (tempFileSize != -1) //if -1 try again until retry count ends then abort the whole operation
                                {
                                    onlineObject_DownloadAborted(sDestination);
                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Forbidden, false, 0, bSmallFile);
                                    return;
                                }
                            }
                            if (ologger != null)
                                ologger.LogToFile("Start Download From Link for the file  :::" + sSource + "nRetryCount ::: " + nRetryCount, LogActionStatus.None, LogActionType.None);
                            request = (HttpWebRequest)WebRequest.Create(sSource);
                            request.Timeout = 3600000; // 1 hour
                            request.Method = "GET";

                            if (ologger != null)
                                ologger.LogToFile("Current offset: " + nOffset);

                            // With bytes already written, an offset equal to the remote size means
                            // the file is complete, so NoError is reported without a request;
                            // otherwise the request asks for bytes from the offset onward. Without
                            // a known size no range can be formed and the download is abandoned.
                            if (nOffset > 0)
                            {
                                if (nOffset == (ulong)fileSize)
                                {
                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.NoError, true, fileSize, bSmallFile);
                                    bNeedRetry = false;
                                    break;
                                }
                                if (ologger != null)
                                    ologger.LogToFile("Start reading stream from offset: " + nOffset);
                                if (fileSize > 0)
                                    AddRangeHeaderHack(request.Headers, (long)(nOffset), fileSize);
                                else
                                {
                                    onlineObject_DownloadAborted(sDestination);
                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Forbidden, false, 0, bSmallFile);
                                    return;
                                }

                                try
                                {
                                    if (ologger != null)
                                        ologger.LogToFile("File Range: " + request.Headers["Range"]);
                                }
                                catch (Exception) { }
                            }

                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                // Resumability needs both a positive size from earlier and the
                                // server answering Accept-Ranges: bytes, compared without regard
                                // to case; a response without that header turns it off.
                                bool AcceptsRanges = (string.Compare(response.Headers["Accept-Ranges"], "bytes", true) == 0) ? true : false;

                                if (ologger != null)
                                    ologger.LogToFile("Stream Accepts Ranges: " + AcceptsRanges);

                                isFileResumable = (isFileResumable) ? AcceptsRanges : false;
                                try
                                {
                                    if (ologger != null)
                                        ologger.LogToFile(string.Format("File: \"{0}\" has Content Length= {1} bytes ### will be downloaded to \"{2}\"", sSource, fileSize, sDestination));
                                }
                                catch (Exception) { }

                                using (Stream stream = response.GetResponseStream())
                                {
                                    if (stream != null)
                                        using (FileStream file = new FileStream(sDestination, (nOffset > 0) ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                        {
                                            int rSize = 0;
                                            // set buffer of 1MB
                                            byte[] buffer = new byte[1048576];
                                            bool bwrote = true;

                                            if (nOffset > 0)
                                            {
                                                if (ologger != null)
                                                    ologger.LogToFile("Start writing stream from offset: " + nOffset);
                                                file.Position = (long)(nOffset);
                                            }

                                            if (ologger != null)
                                                ologger.LogToFile("Begin reading response");
                                            // The loop goes on while data arrives, and also on a
                                            // zero-byte read when the file exists, fewer than
                                            // fileSize bytes are written and the file is
                                            // resumable, so a stream that ends early becomes a
                                            // break to recover from. A zero read with everything
                                            // received, or on a non-resumable file, ends the loop
                                            // as a finished download.
                                            while (((rSize = stream.Read(buffer, 0, buffer.Length)) > 0) || (File.Exists(sDestination) && ((nOffset < (ulong)fileSize) && (isFileResumable != false))))
                                            {
                                                // The first zero read clears bwrote and the next
                                                // test sees it at once, so any early zero read
                                                // starts a retry: stream, file and request are
                                                // closed, the wait from GetWaitTime follows, and the
                                                // inner loop reconnects from nOffset.
                                                if (bwrote && rSize == 0)
                                                    bwrote = false;

                                                if (!bwrote && rSize == 0)
                                                {
                                                    nRetryCount++;
                                                    if (ologger != null)
                                                        ologger.LogError("Last bytes read = 0, retrying reading from url. Current Retry count: " + nRetryCount);
                                                    bNeedRetry = true;
                                                    if (stream != null)
                                                        stream.Close();
                                                    if (file != null)
                                                        file.Close();
                                                    if (request != null)
                                                        request.Abort();

                                                    if (ologger != null)
                                                    {
                                                        ologger.LogToFile("Current offset: " + nOffset);
                                                        try
                                                        {
                                                            ologger.LogToFile("Downloaded File Size: " + new FileInfo(sDestination).Length);
                                                        }
                                                        catch (Exception) { }
                                                    }
                                                    Thread.Sleep(GetWaitTime(nRetryCount));
                                                    break;
                                                }

                                                // Waiting here pauses the download between reads of
                                                // up to 1 MB; an abort noticed after the wait closes
                                                // the partial file and reports AbortedByUser.
                                                ResumeSignal.WaitOne();
                                                if (bDownloadAbort)
                                                {
                                                    try
                                                    {
                                                        file.Close();
                                                    }
                                                    catch { }
                                                    onlineObject_DownloadAborted(sDestination);
                                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.AbortedByUser, false, fileSize, bSmallFile);
                                                    return;
                                                }

                                                try
                                                {
                                                    // nOffset advances only after a successful write, so
                                                    // it matches the bytes this call has put on disk and
                                                    // is where a later range request resumes. A write
                                                    // failure reports Forbidden and returns without
                                                    // retrying.
                                                    file.Write(buffer, 0, rSize);
                                                    nOffset += (ulong)rSize;
                                                }
                                                catch (IOException ex)
                                                {
                                                    if (ologger != null)
                                                        ologger.LogToFile("Downloading file from link ... IO EXeption while writing to local file Exc Message :::" + ex.Message + "file ::: " + sDestination, LogActionStatus.None, LogActionType.None);

                                                    if (stream != null)
                                                        stream.Close();
                                                    if (file != null)
                                                        file.Close();
                                                    if (request != null)
                                                        request.Abort();
                                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Forbidden, false, 0, bSmallFile);
                                                    return;
                                                }

                                                // The shared byte total is updated with Interlocked
                                                // so updates from other threads are not lost.
                                                Interlocked.Add(ref actualDownloaded, rSize);

                                                // Progress is raised at most once per second:
                                                // updateTime moves forward only when an event fires.
                                                // BeginInvoke runs the handler asynchronously with
                                                // the current file length, total size and lFileID,
                                                // and the lock on the delegate keeps threads sharing
                                                // it from checking and firing at the same time.
                                                if (DownloadProgress != null)
                                                    lock (DownloadProgress)
                                                    {
                                                        DateTime now = DateTime.Now;
                                                        TimeSpan ts = new TimeSpan(0, 0, 0, 0, 1000);

                                                        if (now >= updateTime.Add(ts))
                                                        {
                                                            DownloadProgress.BeginInvoke(sDestination, file.Length, fileSize, 1, 0, lFileID, false, null, null);
                                                            updateTime = now;
                                                        }
                                                    }
                                            }

                                            if (stream != null)
                                                stream.Close();
                                            if (file != null)
                                                try
                                                {
                                                    file.Close();
                                                }
                                                catch { }
                                            if (request != null)
                                                request.Abort();
                                            file.Close();
                                            // The finish is logged only when no retry is pending;
                                            // the completion report itself is sent after the
                                            // response stream is closed.
                                            if (!bNeedRetry)
                                            {
                                                if (ologger != null)
                                                    ologger.LogToFile(" Download Complete for the file  :::" + sDestination, LogActionStatus.None, LogActionType.None);
                                                try
                                                {
                                                    var fileInfo = new FileInfo(sDestination);
                                                    if (ologger != null)
                                                        ologger.LogToFile(string.Format("File download finished: \"{0}\" ### actual download size: {1} bytes", sDestination, fileInfo.Length));
                                                }
                                                catch { }
                                            }
                                        }

                                    stream.Close();
                                }

                                // NoError is sent only when the read loop ended without asking for
                                // a retry.
                                if (bNeedRetry == false)
                                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.NoError, true, fileSize, bSmallFile);

                                response.Close();
                            }

                            if (!bNeedRetry)
                                break;
                        }
                        catch (IOException ex)
                        {
                            if (ologger != null)
                                ologger.LogToFile("IOException ::: Connection Error Downloading file from link  Exc Message :::" + ex.Message + " fileName ::: " + sDestination, LogActionStatus.None, LogActionType.None);
                           
                            if (request != null)
                                request.Abort();
                            nRetryCount++;
                            Thread.Sleep(GetWaitTime(nRetryCount));
                            bNeedRetry = true;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            if (ologger != null)
                                ologger.LogToFile("Downloading file from link ... IO Exception while writing to local file Exc Message :::" + ex.Message + "fileName ::: " + sDestination, LogActionStatus.None, LogActionType.None);
                            
                            if (request != null)
                                request.Abort();
                            vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Forbidden, false, 0, bSmallFile);
                            break;
                        }
                        catch (WebException ex)
                        {
                            if (ologger != null)
                                ologger.LogToFile(" WebException ::: Connection Error Downloading file from link  Exc Message :::" + ex.Message + "fileName ::: " + sDestination, LogActionStatus.None, LogActionType.None);
                            
                            if (request != null)
                                request.Abort();
                            Thread.Sleep(GetWaitTime(nRetryCount));
                            nRetryCount++;
                            bNeedRetry = true;
                        }
                    } while (bNeedRetry && nRetryCount < 50);
                }
                catch (Exception ex)
                {
                    if (ologger != null)
                        ologger.LogToFile(" General Exception while Downloading file from link   Exc Message :::" + ex.Message, LogActionStatus.None, LogActionType.None);
                    vSendErrorMessage(DalvoniaErrorCodes.DownloadFromLinkFailed, ex.Message);
                    break;

                }
                catch
                {
                    if (ologger != null)
                        ologger.LogToFile("Native Exception while Downloading file from link ", LogActionStatus.None, LogActionType.None);
                    break;
                }
                finally
                {
                    if (!bNeedRetry)
                        oDownloadFromLinkComplete.Set();
                }
                if (!bNeedRetry)
                    break;
            } while (nRetryCount < 10);

            // Reaching 10 or more retries reports the download as aborted with Forbidden.
            if (nRetryCount >= 10)
            {
                onlineObject_DownloadAborted(sDestination);
                vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Forbidden, false, 0, bSmallFile);
            }
        }


        #endregion Privtae Methods
    }

}
