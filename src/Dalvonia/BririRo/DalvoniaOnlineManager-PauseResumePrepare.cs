/*
 * Turns incoming action XML documents into work for an online transfer manager, pauses and resumes
 * running transfers, reports user flag changes and web-deleted files back over a pipe, and reloads
 * saved state from disk. vPrepareActions reads each document's type, id and resume flag and fills
 * the matching file list. It then either hands off to a dedicated process method and returns, or
 * falls through to vProcessActions and then to polling loops that rescan upload folders or drain
 * the download list. Pause and resume share the flags bBackupPaused, IsTimeLinePause and
 * bOperationPaused, the ResumeSignal event and the upload, download and delete semaphores. A pause
 * must come first, because vProcessResumeAction ignores a request while bBackupPaused is false.
 * vDeserilzeData reloads the action file list and the remote sync requests from two state files
 * while holding oSerialzerLock, then deletes both files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Xml;
using System.Threading;
using System.Collections;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using Timeline.Online;
using JalteTra;
using LanreNor;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region Methods

        /// <summary>
        /// Reports a new flags value by building a UserFlagsUpdate response for the current sGUID
        /// and nID, adding a Flag element that holds the integer in decimal, and sending it over
        /// the pipe; for example, flags 5 produces a Flag element with text 5.
        /// </summary>
        private void onlineObject_UserFlagsEvent(int flags)
        {
            XmlDocument xmlDoc = xmlDocBuildResponse("UserFlagsUpdate", sGUID, nID);
            // The cast assumes the built document has an OnlineApi/Response node; if
            // SelectSingleNode finds none it returns null, and the AppendChild call below then
            // throws a NullReferenceException.
            XmlElement xmRes = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            XmlElement xmFlgs = xmlDoc.CreateElement("Flag");
            xmFlgs.InnerXml = flags.ToString();
            xmRes.AppendChild(xmFlgs);
            vSendPipeMessage(xmlDoc.OuterXml, true);
        }

        /// <summary>
        /// Forwards the list of files deleted on the web; because the argument is assigned to
        /// InnerXml it is parsed as markup, so it must be a well-formed XML fragment or XmlDocument
        /// throws an XmlException before anything is sent.
        /// </summary>
        private void onlineObject_DeletedfilesFromWebEvent(string sFilesAsXMLString)
        {
            XmlDocument xmlDoc = xmlDocBuildResponse("WebDeletedFiles", sGUID, nID);
            XmlElement xmRes = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            XmlElement xmFlgs = xmlDoc.CreateElement("WebDeletedFiles");
            xmFlgs.InnerXml = sFilesAsXMLString;
            xmRes.AppendChild(xmFlgs);
            vSendPipeMessage(xmlDoc.OuterXml, true);
        }

        /// <summary>
        /// resmue the suspend action
        /// </summary>
        public void vProcessResumeAction()
        {
            // bSetSettingCalled is cleared before any of the early returns, so even an ignored
            // resume leaves it false.
            bSetSettingCalled = false;


            // While IsTimeLinePause is set, a direct call stops here; the "resume" action in
            // vPrepareActions clears the flag before calling this method, so only that path gets
            // past this check during a timeline pause.
            if (IsTimeLinePause)
            {
                return;
            }


            if (ologger != null)
            {
                ologger.LogToFile("Enter vProcessResumeAction --- Do Resuming Begin ", LogActionStatus.Fine, LogActionType.Application);
            }



            // bBackupPaused is set only by vProcessPuaseAction, so a resume with no earlier pause
            // is logged as an error and has no other effect.
            if (!bBackupPaused)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("RESUME REQUEST WITHOUT PAUSE", LogActionStatus.Opening, LogActionType.Error);
                }

                return;
            }


            // bBackupPaused is cleared before the rebuild below, so a second resume request
            // arriving later takes the early return above, even if the rebuild throws.
            bOperationPaused = true;

            bBackupPaused = false;

            try
            {
                // Both signals go to the non-signaled state before the semaphores are rebuilt, so
                // any thread that waits on them blocks until another part of the code sets them
                // again.
                UploadSignal.Reset();
                DownloadSignal.Reset();

                // When more than one parallel transfer is allowed, each existing semaphore gets
                // one release and is then replaced by a new one with MaxTransfer - 1 free slots;
                // for example, MaxTransfer 4 gives new Semaphore(0, 4) followed by Release(3),
                // leaving a count of 3.
                if (oSettings.MaxTransfer > 1)
                {
                    if (oUploadSemaphore != null)
                    {
                        try
                        {
                            // One release wakes at most one thread blocked on the old semaphore;
                            // if that semaphore is already at its maximum count, the
                            // SemaphoreFullException is ignored.
                            oUploadSemaphore.Release();
                        }
                        catch (SemaphoreFullException)
                        {
                        }
                        oUploadSemaphore = null;
                        // Reassigning the field does not change the object held by a thread that
                        // already read it; only waits that read the field after this point use the
                        // new semaphore.
                        oUploadSemaphore = new Semaphore(0, (int)oSettings.MaxTransfer);
                        oUploadSemaphore.Release((int)(oSettings.MaxTransfer - 1));
                        // The one-millisecond sleep gives up the current time slice before the
                        // completed signal is set.
                        Thread.Sleep(1);
                        // Setting the completed signal lets any thread waiting on
                        // UploadOperationCompletedSignal continue, after the new semaphore is
                        // already in place.
                        UploadOperationCompletedSignal.Set();
                    }
                    if (oDownLoadSemaphore != null)
                    {
                        try
                        {
                            oDownLoadSemaphore.Release();
                        }
                        catch (SemaphoreFullException)
                        {
                        }
                        oDownLoadSemaphore = null;
                        oDownLoadSemaphore = new Semaphore(0, (int)oSettings.MaxTransfer);
                        oDownLoadSemaphore.Release((int)(oSettings.MaxTransfer - 1));
                        Thread.Sleep(1);
                        DownloadOperationCompletedSignal.Set();
                    }
                }
                else
                {
                    // With MaxTransfer of 1 or less, an existing semaphore is replaced by one at
                    // count zero only when bSemaphoreWaiting is false; if MaxTransfer is 0, the
                    // Semaphore constructor throws ArgumentOutOfRangeException, which the catch
                    // below logs.
                    if (oUploadSemaphore != null)
                    {
                        if (!bSemaphoreWaiting)
                        {
                            // Close releases the old semaphore's handle before the field points to
                            // the new object.
                            oUploadSemaphore.Close();
                            oUploadSemaphore = new Semaphore(0, (int)oSettings.MaxTransfer);
                        }
                        UploadOperationCompletedSignal.Set();
                    }
                    if (oDownLoadSemaphore != null)
                    {
                        if (!bSemaphoreWaiting)
                        {
                            oDownLoadSemaphore.Close();
                            oDownLoadSemaphore = new Semaphore(0, (int)oSettings.MaxTransfer);
                        }
                        DownloadOperationCompletedSignal.Set();
                    }
                    // The delete semaphore is rebuilt only in this single-transfer branch; when
                    // MaxTransfer is above 1 it is left unchanged.
                    if (oDeleteSemaphore != null)
                    {
                        oDeleteSemaphore.Close();
                        oDeleteSemaphore = new Semaphore(0, (int)oSettings.MaxTransfer);
                    }
                }
                
                // ResumeSignal is set only after the semaphores are rebuilt, so threads it
                // releases read the new semaphore objects from the fields.
                ResumeSignal.Set();
                bUploadResumed = true;
                // Under the _AbortSpeedCalculation lock, the previous speed calculation is
                // stopped, the event is reset and a new bandwidth monitor thread is started;
                // IsBackground keeps that thread from holding the process open. The upload case of
                // vPrepareActions runs the same sequence.
                lock (_AbortSpeedCalculation)
                {
                    AbortSpeed();
                    _AbortSpeedCalculation.Reset();
                    _UploadBandWidthMonitorThread = new Thread(oBandWidthMonitor_Elapsed);
                    _UploadBandWidthMonitorThread.IsBackground = true;
                    _UploadBandWidthMonitorThread.Start();
                }
                ologger.LogToFile("Realesing all Signals and semaphores ", LogActionStatus.Fine, LogActionType.Application);
            }
            catch (Exception e)
            {
                // Any exception during the rebuild is logged and not rethrown, so flags already
                // changed above keep their new values.
                ologger.LogToFile("Error Occured While Processing Resume Action ........  Ex." + e.Message, LogActionStatus.Opening, LogActionType.Crash);
            }
            finally
            {

                // The exit message is written after both normal completion and the
                // caught-exception path, but not after the early returns that come before the try
                // block.
                if (ologger != null)
                {
                    ologger.LogToFile("Exit vProcessResumeAction --- Do Resuming End ", LogActionStatus.Completed, LogActionType.Application);
                }
            }
        }

        /// <summary>
        /// pause the Action operation
        /// I have to reset the blocked thread at here so if some how it couldnt propcess the psuse import operation
        /// it will unblock itself!
        /// </summary>
        public void vProcessPuaseAction()
        {
            //all the the operation muse first blocked first

            ResumeSignal.Reset();
            // This flag is what lets vProcessResumeAction get past its guard later, so it is set
            // before any of the release steps.
            bBackupPaused = true;
            //Disk Remaining Backup time
            //On Folder backup, if we go to Offline Mode and then come back online the DiskSpaceBackupTimes shows wrong information.
            //This bug fixed by adding below variable to reset the abort varaible to false.
            bAbort = false;

            if (ologger != null)
            {
                ologger.LogToFile("Enter vProcessPuaseAction --- Do Puasing Begin ", LogActionStatus.Fine, LogActionType.Application);
            }

            //need to release the block threads
            if (oUploadSemaphore != null)
            {
                // One release per semaphore wakes at most one blocked waiter, so that thread can
                // run and notice the pause; a semaphore already at its maximum throws
                // SemaphoreFullException, which is ignored.
                try
                {
                    oUploadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }

            }
            if (oDownLoadSemaphore != null)
            {
                try
                {
                    oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }

            }
            // The delete semaphore gets the same single release as the upload and download
            // semaphores.
            if (oDeleteSemaphore != null)
            {
                try
                {
                    oDeleteSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                }

            }

            // The abort on onlineObject is requested before the optional wait below, so threads
            // being joined are not left waiting on that object's work.
            if (onlineObject != null)
            {
                onlineObject.Abort(1);
            }

            //if the action is timeline pause then wait until the threads are finish there operation
            if (IsTimeLinePause && enumCurrentAction != OnlineAction.Download)
            {
                // Joins a snapshot of the running threads, so changes to the list during the wait
                // do not break the loop; each Join has no timeout, which blocks the caller until
                // that thread ends, and the wait is skipped for download and for any pause that is
                // not a timeline pause.
                foreach (Thread oTemp in oCurrentlyRunnigActionThreads.ToArray())
                {
                    oTemp.Join();
                }
            }


            // After any wait, progress state starts fresh: the download start time becomes now,
            // the progress file paths are emptied, and each progress table is cleared under its
            // own lock.
            dtiDownloadStartTime = DateTime.Now;
            sUploadProgressedFilePath = String.Empty;
            sDownloadProgressedFilePath = String.Empty;
            if (_uploadProgressTable != null)
            {
                lock (_uploadProgressTable)
                {
                    _uploadProgressTable.Clear();
                }
            }

            if (_DownloadProgressTable != null)
            {
                lock (_DownloadProgressTable)
                {
                    _DownloadProgressTable.Clear();
                }
            }
            // Speed counters are zeroed; actualTotalUpload and _byteCount are cleared with
            // Interlocked.Exchange, and _start becomes CurrentMilliseconds so the next rate is
            // measured from this moment.
            AbortSpeed();
            Interlocked.Exchange(ref actualTotalUpload, (long)0);
            actualDownloaded = 0;
            dLastBytesSent = 0.0;
            dLastBytesRecived = 0.0;
            // new DateTime(0L) equals DateTime.MinValue, so any later comparison treats the last
            // update as older than any real time.
            _lastUpdate = new DateTime(0L);
            Interlocked.Exchange(ref _byteCount, 0L);
            Interlocked.Exchange(ref _start, CurrentMilliseconds);

            if (qUploadTimes != null)
            {
                lock (qUploadTimes)
                {
                    qUploadTimes.Clear();
                }
            }

            // The busy-message counter is reset, and the thread list is cleared under its lock,
            // which drops the threads joined above.
            Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);
            lock (oCurrentlyRunnigActionThreads)
            {
                oCurrentlyRunnigActionThreads.Clear();
            }

            if (ologger != null)
            {
                ologger.LogToFile("Exit vProcessPuaseAction --- Do Puasing End ", LogActionStatus.Completed, LogActionType.Application);
            }
        }

        /// <summary>
        /// this method will prepare the the settings on per actions
        /// </summary>
        /// <param name="xdocActionsXMLFiles">Collection of Actions with there settings</param>
        public void vPrepareActions(XmlDocument[] xdocArrActionsXMLFiles, bool bMainUploadThreadWiating = true)
        {
            // enumDefaultAction starts as settings, and every document that leaves the switch with
            // break overwrites it; after the loop only the last such value reaches
            // vProcessActions, so the array [settings, metafunction] gives MetaFunction.
            OnlineAction enumDefaultAction = OnlineAction.settings;
            String sActionType = string.Empty; //rerserverd for remote sync
            // Documents are handled in array order; any case that returns leaves the whole method,
            // so later documents are never read and vProcessActions is not called.
            foreach (XmlDocument xdoc in xdocArrActionsXMLFiles)
            {
                sActionType = string.Empty;
                bool bResumeFlag = false;
                // A null entry is treated as a remote sync request: it resets the download start
                // time, clears both time queues and returns from the method.
                if (xdoc != null)
                {
                    try
                    {
                        // The type attribute is lowercased, so the switch below matches any
                        // casing; a missing Action node or missing type or id attribute throws
                        // inside this try, and the method then logs the error and returns.
                        sActionType = xdoc.SelectSingleNode("OnlineApi/Action").Attributes["type"].Value.ToLower();
                        XmlAttribute xmlResumeFlag = xdoc.SelectSingleNode("OnlineApi/Action").Attributes["ResumeFlag"];
                        if (xmlResumeFlag != null)
                        {
                            // ResumeFlag is optional and stays false when absent;
                            // Convert.ToBoolean accepts only true or false text, and any other
                            // value throws a FormatException that the catch below handles.
                            bResumeFlag = Convert.ToBoolean(xdoc.SelectSingleNode("OnlineApi/Action").Attributes["ResumeFlag"].Value.ToLower());
                        }
                        // nID is a shared field; the response builders in the event handlers above
                        // read it, so each incoming action changes the id those messages carry.
                        nID = Convert.ToInt32(xdoc.SelectSingleNode("OnlineApi/Action").Attributes["id"].Value);
                        ologger.LogToFile("Get Action Type finish  ... Action Type :::" + sActionType + "  Resume Flag :::" + bResumeFlag, LogActionStatus.Opening, LogActionType.Manager);
                    }
                    catch (Exception Ex)
                    {
                        ologger.LogToFile("Exception on Getting Action Type  Ex :: " + Ex.Message, LogActionStatus.Opening, LogActionType.Crash);
                        return;
                    }
                }
                else//for remote sync action
                {
                    dtiDownloadStartTime = DateTime.Now;
                    qUploadTimes.Clear();
                    qDownloadTimes.Clear();
                    return;
                }
                // A type that matches no case leaves the switch without changes, so
                // enumDefaultAction keeps its previous value.
                switch (sActionType)
                {
                    case "settings":
                        {
                            enumDefaultAction = OnlineAction.settings;
                            // oSettings is replaced by a fresh object each time settings arrive,
                            // so code that reads it afterwards, such as MaxTransfer in resume,
                            // sees the new values.
                            oSettings = new OnlineGlobalSettings();
                            int nSetting = oSettings.nLoadGloabalSettings(xdoc);

                            if (ologger != null)
                            {
                                ologger.LogToFile("Online settigs loaded");
                                ologger.LogToFile("Settings: " + xdoc);
                            }

                            // nLoadGloabalSettings returning -99 means failure: an error is sent
                            // and the method returns; any other value counts as success.
                            if (nSetting != -99)
                            {
                                enumDefaultAction = OnlineAction.settings;
                            }
                            else
                            {
                                ologger.LogToFile("Error on Reading Settings ....", LogActionStatus.Opening, LogActionType.Crash);
                                vSendErrorMessage(DalvoniaErrorCodes.SomethingWentWrong, "Error on Reading Settings ....");
                                return;
                            }

                            break;
                        }
                    case "metafunction":
                        {
                            enumDefaultAction = OnlineAction.MetaFunction;
                            this.enumCurrentAction = OnlineAction.MetaFunction;
                            // A null result is logged and reported as an IOError, but the case
                            // still breaks, so vProcessActions runs with MetaFunction.
                            sMetaFunctiontXML = sGetClientXML(xdoc);

                            if (sMetaFunctiontXML != null)
                            {
                                ologger.LogToFile("Reading Reading Meta Action XML  ", LogActionStatus.Fine, LogActionType.Application);
                            }
                            else
                            {
                                ologger.LogToFile("Error Reading Meta Function settings  ", LogActionStatus.Opening, LogActionType.Crash);
                                vSendErrorMessage(DalvoniaErrorCodes.IOError, string.Empty);
                            }
                            break;
                        }
                    case "upload":
                        {
                            enumDefaultAction = OnlineAction.Upload;
                            this.enumCurrentAction = OnlineAction.Upload;
                            // bFilesCollectionFinish is false while the list is being filled; the
                            // polling loops below only process uploads when it is true.
                            VssChecker.Destroy();

                            bFilesCollectionFinish = false;

                            vFillUploadListFromResumeXML(xdoc, bResumeFlag);

                            bFilesCollectionFinish = true;
                            // When an upload semaphore already exists or this is the main
                            // deduplication instance, only bUploadAppended is set under the
                            // UploadAppend lock, and the method returns without calling
                            // vProcessActions.
                            if (oUploadSemaphore != null || bIsCheckDeDupMainInstance)
                            {
                                lock (UploadAppend)
                                {
                                    bUploadAppended = true;
                                }
                                return;
                            }
                            else if (bMainUploadThreadWiating)
                            {
                                lock (_AbortSpeedCalculation)
                                {
                                    AbortSpeed();
                                    _AbortSpeedCalculation.Reset();
                                    _UploadBandWidthMonitorThread = new Thread(oBandWidthMonitor_Elapsed);
                                    _UploadBandWidthMonitorThread.IsBackground = true;
                                    _UploadBandWidthMonitorThread.Start();
                                }
                            }
                            break;
                        }
                    case "download":
                        {
                            bDownloadAbort = false;
                            ologger.LogToFile("\n ---------------------------------------------- Download Request ::::::  ----------------------------------------------------------------------------- \n", LogActionStatus.Opening, LogActionType.Application);
                            enumDefaultAction = OnlineAction.Download;
                            this.enumCurrentAction = OnlineAction.Download;
                            bFilesCollectionFinish = false;
                            // The download list is filled by the same method the downloadfromlink
                            // case uses, and bFilesCollectionFinish becomes true afterwards; the
                            // download polling loop below checks this flag.
                            vFillDownloadFromLinkFilesLists(xdoc);
                            bFilesCollectionFinish = true;
                            bSetSettingCalled = false;
                            // If a download semaphore exists, the new files only set
                            // bDownloadAppended, and the method returns without starting another
                            // monitor or calling vProcessActions.
                            if (oDownLoadSemaphore != null)
                            {
                                bDownloadAppended = true;
                                ologger.LogToFile("\n ---------------------------------------------- Appending Thread Aborted ----------------------------------------------------------------------------- \n", LogActionStatus.Opening, LogActionType.Application);
                                return;
                            }
                            // ServicePointManager.ServerCertificateValidationCallback is
                            // process-wide, so the added handler applies to every HTTPS request
                            // the process makes; it is added again each time a download request
                            // reaches this line.
                            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                            Thread oDownloadBandWidthMonitorThread = new Thread(oBandWidthMonitor_Elapsed);
                            oDownloadBandWidthMonitorThread.IsBackground = true;
                            oDownloadBandWidthMonitorThread.Start();
                            break;
                        }
                    case "delete":
                        {
                            // Delete, rename and removefiles follow the same pattern: clear
                            // bAbort, fill the list while honoring the resume flag, run the
                            // matching process method on this thread, and return.
                            bAbort = false;
                            vFillDeletedFilesLists(xdoc, bResumeFlag);
                            vProcessDeleteAction();
                            return;
                        }
                    case "rename":
                        {
                            bAbort = false;
                            vFillRenamedFilesLists(xdoc, bResumeFlag);
                            vProcessRenameAction();
                            return;
                        }
                    case "removefiles":
                        {
                            bAbort = false;
                            vFillRemovedFilesLists(xdoc, bResumeFlag);
                            vProcessRemoveAction();
                            return;
                        }
                    case "purge":
                        {
                            bAbort = false;
                            // A missing PurgeFilesDirectory node makes SelectSingleNode return
                            // null, so reading InnerText throws outside the earlier try; a path
                            // that does not exist is only logged.
                            string sPurgCacheTempDir = xdoc.SelectSingleNode("OnlineApi/Action/PurgeFilesDirectory").InnerText;
                            if (!Directory.Exists(sPurgCacheTempDir))
                            {
                                ologger.LogToFile("Cannot Find the Purge Temp Directory", LogActionStatus.Opening, LogActionType.Error);
                            }
                            else
                            {
                                vProcessPurgeAction(sPurgCacheTempDir);
                            }
                            return;
                        }
                    case "remotesync":
                        {
                            vProcessRemoteSyncAction(xdoc);
                            return;
                        }
                    case "checkdeduplication":
                        {
                            bAbort = false;
                            // Only the first path in the returned array is used; a null result is
                            // logged and the action ends without processing.
                            string[] sArrCheckDeDupTempDirPath = sGetUploadedFilesTempDir(xdoc, false);
                            if (sArrCheckDeDupTempDirPath == null)
                            {
                                ologger.LogToFile("No DeDuplication Path exists ", LogActionStatus.Opening, LogActionType.Error);
                            }
                            else
                            {
                                sCheckDeDupTempDirPath = sArrCheckDeDupTempDirPath[0];
                                vFillCheckDeDuplicationFilesLists(sCheckDeDupTempDirPath, bResumeFlag);
                                vProcessCheckDeDuplicationAction();
                            }
                            return;
                        }
                    case "downloadfromlink":
                        {
                            vFillDownloadFromLinkFilesLists(xdoc);
                            // The worker runs on its own thread, but WaitOne has no timeout, so
                            // this call blocks until oDownloadFromLinkComplete is signaled.
                            oDownloadFromLinkThread = new Thread(vProcessDownloadFromLink);
                            oDownloadFromLinkThread.Start();
                            oDownloadFromLinkComplete.WaitOne();
                            return;
                        }
                    case "list":
                        {
                            enumDefaultAction = OnlineAction.ListFiles;
                            this.enumCurrentAction = OnlineAction.ListFiles;
                            sArrDirectoryListSettings = sGetDirectoryListOperationSettings(xdoc);

                            // Missing list settings are logged and reported, but the case still
                            // breaks, so vProcessActions runs with ListFiles.
                            if (sArrDirectoryListSettings == null)
                            {
                                ologger.LogToFile("Action :: List ::: Error on Reading List Action Settings", LogActionStatus.Opening, LogActionType.Crash);
                                vSendErrorMessage(DalvoniaErrorCodes.IOError, "Action :: List ::: Error on Reading List Action Settings");
                            }
                            break;
                        }
                    case "abort":
                        {
                            // An abort sets bAbort and bOperationAborted; bOperationAborted ends
                            // the upload and download polling loops below.
                            bAbort = true;//operation canel request come here then we Abort all operation
                            if (onlineObject != null)
                            {
                                onlineObject.Abort(1);
                            }

                            bOperationAborted = true;
                            bAbort = true;
                            if (onlineObjectDelete != null)
                            {
                                bOperationAborted = true;
                            }

                            // During an upload the speed calculation is stopped and the abort goes
                            // on; during a download the method returns at once, without joining
                            // threads or saving the file list.
                            if (enumCurrentAction == OnlineAction.Upload)
                            {
                                AbortSpeed();
                            }
                            else if (enumCurrentAction == OnlineAction.Download)
                            {
                                return;
                            }

                            //wait for other threads if there is any to complete the job
                            if (oCurrentlyRunnigActionThreads != null)
                            {
                                // Joins a snapshot of the running threads one at a time with no
                                // timeout, so the abort waits for all of them to end.
                                Thread[] oActionThreads = oCurrentlyRunnigActionThreads.ToArray();
                                for (int nIndex = 0; nIndex < oActionThreads.Length; nIndex++)
                                {
                                    Thread oThread = oActionThreads[nIndex];
                                    oThread.Join();
                                }
                            }

                            // With pending action files, vDispose runs only when
                            // nSerializeActionFileList does not return -99; on -99 the case breaks
                            // and the loop continues. With no pending files, vDispose runs
                            // directly.
                            if (lstActionFiles != null && lstActionFiles.Count > 0)
                            {
                                if (nSerializeActionFileList() != -99)
                                {
                                    vDispose();
                                    return;
                                }
                            }
                            else
                            {
                                vDispose();
                                return;
                            }
                   
                            break;
                        }
                    case "abortdownload":
                        {
                            bDownloadAbort = true;

                            //wait for other threads if there is any to complete the job
                            if (oCurrentlyRunnigActionThreads != null)
                            {
                                Thread[] oActionThreads = oCurrentlyRunnigActionThreads.ToArray();
                                for (int nIndex = 0; nIndex < oActionThreads.Length; nIndex++)
                                {
                                    Thread oThread = oActionThreads[nIndex];
                                    oThread.Join();
                                }
                            }

                            // One condition covers both paths: dispose when the list is null or
                            // empty, or when serialization succeeds; for example, three pending
                            // files with a serialize result of 0 lead to vDispose and a return,
                            // while -99 falls through to break.
                            if (lstActionFiles == null || lstActionFiles.Count <= 0 || nSerializeActionFileList() != -99)
                            {
                                vDispose();
                                return;
                            }

                            break;
                        }
                    case "pause":
                        {
                            // IsTimeLinePause is set first, so vProcessPuaseAction joins the
                            // running threads for any current action except download.
                            IsTimeLinePause = true;

                            vProcessPuaseAction();
                            return;
                        }
                    case "resume":
                        {
                            // Clearing IsTimeLinePause before the call is what lets
                            // vProcessResumeAction get past its first guard.
                            IsTimeLinePause = false;

                            vProcessResumeAction();
                            return;
                        }
                    case "skipfile":
                        return;

                }
            }

            // vProcessActions runs once with the last action that left the switch; the cleanup
            // below runs after it returns.
            vProcessActions(enumDefaultAction);

            if (oCurrentlyRunnigActionThreads != null)
            {
                lock (oCurrentlyRunnigActionThreads)
                {
                    oCurrentlyRunnigActionThreads.Clear();
                }
            }

            qUploadTimes.Clear();
            qDownloadTimes.Clear();

            // The totals are zeroed only when their progress tables are empty, so an entry left in
            // a table keeps its running total.
            if (_uploadProgressTable.Count == 0)
            {
                TotalUploadedSize = 0;
            }

            if (_DownloadProgressTable.Count == 0)
            {
                TotalDownloadedSize = 0;
            }

            Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);
            // The return message is skipped for listing.
            if(enumCurrentAction != OnlineAction.ListFiles)
            ologger.LogToFile("Returning from Process Action Method", LogActionStatus.Opening, LogActionType.Manager);

            #region upload

            //upload Action
            if (enumCurrentAction == OnlineAction.Upload)
            {
                // After the first pass, every upload temp path is rescanned: paths ending in
                // .GSXML go to vLoadGSXMLFilesForTDB and the rest to
                // vLoadFilesFromBackupCacheFolder; empty strings are skipped, and an exception on
                // one path is ignored so the other paths still load.
                ologger.LogToFile("returning  from process action method ....  Resacan the Upload directory and upload again ", LogActionStatus.Opening, LogActionType.Application);

                foreach (String sUploadTempPath in lstUploadTempDirPaths.ToArray())
                {
                    try
                    {
                        if (sUploadTempPath != String.Empty)
                        {
                            if (!sUploadTempPath.EndsWith(".GSXML", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!bOperationAborted)
                                {
                                    vLoadFilesFromBackupCacheFolder(sUploadTempPath);
                                }
                                else
                                {
                                    // An abort seen while scanning a folder path leaves the whole
                                    // method at once, so no QueueComplete is sent.
                                    return;
                                }
                            }
                            else
                            {
                                vLoadGSXMLFilesForTDB(sUploadTempPath);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (lstFilesToBeUploaded != null)
                {
                    // While files remain and no abort is set, each pass uploads a batch and then
                    // rescans all temp paths, so files that arrive during a batch are picked up by
                    // the next pass.
                    while (lstFilesToBeUploaded.Count > 0 && !bOperationAborted)
                    {
                        try
                        {
                            vProcessActions(OnlineAction.Upload);
                            foreach (String sUploadTempPath in lstUploadTempDirPaths.ToArray())
                            {
                                try
                                {
                                    if (sUploadTempPath != String.Empty)
                                    {
                                        if (!sUploadTempPath.EndsWith(".GSXML", StringComparison.OrdinalIgnoreCase))
                                        {
                                            vLoadFilesFromBackupCacheFolder(sUploadTempPath);
                                        }
                                        else
                                        {
                                            vLoadGSXMLFilesForTDB(sUploadTempPath);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            #endregion

            // bJobDone records whether QueueComplete has already been sent for the current empty
            // queue, so the upload loop sends it once each time the queue becomes empty.
            bool bJobDone = false;

            //List Files
            if (enumCurrentAction == OnlineAction.ListFiles)
            {
                //do nothing until we comletly finish our List Files so we dont send a queuecomplete since it is not an upload! 
            }
            else if (enumCurrentAction == OnlineAction.Download)
            {
                // The download loop checks every 2 seconds; it processes only when
                // bFilesCollectionFinish is true and then clears it, so the next batch waits until
                // a new fill sets the flag again; the loop ends on abort or when the list is
                // empty.
                while (!bOperationAborted && lstFilesToBeDownloiadedFromLink.Count > 0)
                {
                    try
                    {
                        if (lstFilesToBeDownloiadedFromLink.Count > 0 && bFilesCollectionFinish)
                        {
                            vProcessActions(OnlineAction.Download);
                            Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);
                            bFilesCollectionFinish = false;
                        }
                        Thread.Sleep(2000);
                    }
                    catch { }
                }
            }
            else if (enumCurrentAction == OnlineAction.Upload)
            {
                // The upload loop runs until an abort. Each pass rescans every temp path plus
                // oSettings.TempDirectoryPath, and each successful load sets
                // bFilesCollectionFinish. A batch is uploaded only when files are present and that
                // flag is true.
                while (!bOperationAborted)
                {
                        foreach (String sUploadTempPath in lstUploadTempDirPaths.ToArray())
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(sUploadTempPath))
                                {
                                    if (sUploadTempPath.EndsWith(".GSXML", StringComparison.OrdinalIgnoreCase))
                                    {
                                        vLoadGSXMLFilesForTDB(sUploadTempPath);
                                        bFilesCollectionFinish = true;
                                    }
                                    else
                                    {
                                        vLoadFilesFromBackupCacheFolder(sUploadTempPath);
                                        bFilesCollectionFinish = true;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The settings temp directory is scanned on every pass in addition to the
                        // registered paths, and a failure there is ignored.
                        if (!String.IsNullOrEmpty(oSettings.TempDirectoryPath))
                        {
                            try
                            {
                                vLoadFilesFromBackupCacheFolder(oSettings.TempDirectoryPath);
                                bFilesCollectionFinish = true;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (lstFilesToBeUploaded != null && lstFilesToBeUploaded.Count != 0 && bFilesCollectionFinish)
                        {
                            try
                            {
                                // Clearing bJobDone before a batch makes the queue-complete check
                                // below send a new message once this batch empties the list.
                                bJobDone = false;
                                vProcessActions(OnlineAction.Upload);
                                Interlocked.Exchange(ref nSkipIfBusyMessagesCount, 0);
                                // A full garbage collection is forced after each batch, before the
                                // flag is cleared for the next scan.
                                GC.Collect();
                                bFilesCollectionFinish = false;
                            }
                            catch (Exception)
                            {
                            }
                        }

                    // Trace: on pass 1 a batch runs with bJobDone false and empties the list, so
                    // QueueComplete is sent and bJobDone becomes true; on pass 2 the list is still
                    // empty and nothing is sent; a new batch clears bJobDone again. If the list is
                    // empty from the start, the message is sent once.
                    if (lstFilesToBeUploaded == null || lstFilesToBeUploaded.Count <= 0)
                    {
                        if (!bJobDone)
                        {
                            ologger.LogToFile("Sending Queue Complete Response to the Service :: ", LogActionStatus.Fine, LogActionType.Application);
                            // The QueueComplete template is filled with the current sGUID and nID
                            // before it is sent.
                            string sQueueComplete = string.Format(XmlTemplates.QueueComplete, sGUID, nID);
                            vSendPipeMessage(sQueueComplete, true);
                        }
                    }

                    bJobDone = true;
                    // A caller that is not the waiting main upload thread gets a single pass and
                    // returns; otherwise the loop sleeps 2 seconds between passes.
                    if (!bMainUploadThreadWiating)
                    {
                        break;
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Restores the action file list and the remote sync requests from two binary files under
        /// oSettings.StatePath, and returns at once when oSettings is null; each file is read only
        /// if it exists and is deleted in finally whether or not it was read, so a file that fails
        /// to load is removed and not read again.
        /// </summary>
        private void vDeserilzeData()
        {
            ologger.LogToFile("Enter  vDeserilzeData Method  ", LogActionStatus.Fine, LogActionType.Manager);
            if (oSettings == null)
            {
                return;
            }
            // Paths are built with the platform separator; for example, a StatePath of state with
            // the backslash separator gives state\OnlineManager.dat and
            // state\OnlineManager_RemoteSync.dat.
            String sStatePath = oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat";
            String sRemoteSyncStatePath = oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat";
            FileStream FStream = null;
            FileStream FRStream = null;
            try
            {
                // oSerialzerLock is held for the whole read and delete and released in finally, so
                // other code that takes this lock cannot work on the files in between.
                Monitor.Enter(oSerialzerLock);
                    if (File.Exists(sStatePath))
                    {
                        ologger.LogToFile(" Trying to Deserialize State From the Path :: " + sStatePath, LogActionStatus.Opening, LogActionType.Application);
                        FStream = new FileStream(sStatePath, FileMode.Open);
                        BinaryFormatter BFormatter = new BinaryFormatter();
                        BFormatter.Binder = new StateFileBinder();
                        // Deserialization goes through StateFileBinder, so a type outside its list
                        // throws SerializationException; a file holding a different allowed type
                        // fails this cast with InvalidCastException. Both are caught by the
                        // general catch below.
                        lstActionFiles = (Dictionary<String, OnlineFile>)BFormatter.Deserialize(FStream);
                        ologger.LogToFile(" Deserilze Action file list Performed Successfully :: list Action File Count :: " + lstActionFiles.Count, LogActionStatus.Opening, LogActionType.Application);
                    }
                    else
                    {
                        ologger.LogToFile(" Cannot find State File :: Path ::  " + sStatePath, LogActionStatus.Opening, LogActionType.Application);
                    }
                    // The remote sync file is read only if the first file loaded without throwing;
                    // if the first file fails, the second is skipped but still deleted in finally.
                    if (File.Exists(sRemoteSyncStatePath))
                    {
                        ologger.LogToFile(" Trying to Deserialize State From the Path :: " + sRemoteSyncStatePath, LogActionStatus.Opening, LogActionType.Application);
                        FRStream = new FileStream(sRemoteSyncStatePath, FileMode.Open);
                        BinaryFormatter BFormatter = new BinaryFormatter();
                        BFormatter.Binder = new StateFileBinder();
                        DicRemoteSyncRequests = (Dictionary<String, string>)BFormatter.Deserialize(FRStream);
                        ologger.LogToFile(" Deserilze Action file list Performed Successfully :: list Action File Count :: " + DicRemoteSyncRequests.Count, LogActionStatus.Opening, LogActionType.Application);
                    }
                    else
                    {
                        ologger.LogToFile(" Cannot find State File :: Path ::  " + sRemoteSyncStatePath, LogActionStatus.Opening, LogActionType.Application);
                    }
            }
            catch (FileNotFoundException e)
            {
                ologger.LogToFile("Error on Deserialize Action file list  Ex :: " + e.Message, LogActionStatus.Opening, LogActionType.Crash);
            }
            catch (IOException e)
            {
                ologger.LogToFile("Error on Deserialize Action file list  Ex :: " + e.Message, LogActionStatus.Opening, LogActionType.Crash);
            }
            catch (Exception e)
            {
                ologger.LogToFile("Error on Deserialize Action file list  Ex :: " + e.Message, LogActionStatus.Opening, LogActionType.Crash);
            }
            finally
            {

                if (FStream != null)
                {
                    try
                    {
                        FStream.Close();
                    }
                    catch { }
                }

                if (FRStream != null)
                {
                    FRStream.Close();
                }
                // The state files are deleted after closing the streams, because an open
                // FileStream would make File.Delete fail; a failed delete is only logged.
                if (File.Exists(sStatePath))
                {
                    try
                    {
                        File.Delete(sStatePath);
                        ologger.LogToFile(" After Deserilze Action file list :: Deleting state Path ", LogActionStatus.Opening, LogActionType.Application);
                    }
                    catch (Exception Ex)
                    {
                        ologger.LogToFile(" Error on Deleting State File Ex :: " + Ex.Message, LogActionStatus.Opening, LogActionType.Crash);
                    }
                }
                if (File.Exists(sRemoteSyncStatePath))
                {
                    try
                    {
                        File.Delete(sRemoteSyncStatePath);
                        ologger.LogToFile(" After Deserilze Action file list :: Deleting Remote Sync state Path ", LogActionStatus.Opening, LogActionType.Application);
                    }
                    catch (Exception Ex)
                    {
                        ologger.LogToFile(" Error on Deleting RemoteSync State File Ex :: " + Ex.Message, LogActionStatus.Opening, LogActionType.Crash);
                    }
                }
                // The lock is released last in finally, after both deletes, so the release happens
                // on every path through the try.
                Monitor.Exit(oSerialzerLock);
            }
            ologger.LogToFile("Exit  vDeserilzeData Method  ", LogActionStatus.Completed, LogActionType.Manager);
        }

        // The state files hold the action files and the remote sync requests: no other type is read from them.
        private sealed class StateFileBinder : SerializationBinder
        {
            /// <summary>
            /// Exactly eight types may be read: the two dictionary types, their two key/value pair
            /// types, OnlineFile, the OnlineAction and OnlineFileStatus enums, and the runtime type
            /// of the default string comparer, which a Dictionary stores along with its entries
            /// when serialized.
            /// </summary>
            private static readonly Type[] _allowedTypes = { typeof(Dictionary<String, OnlineFile>), typeof(Dictionary<String, string>), typeof(KeyValuePair<String, OnlineFile>),
                typeof(KeyValuePair<String, string>), typeof(OnlineFile), typeof(OnlineAction), typeof(OnlineFileStatus), EqualityComparer<String>.Default.GetType() };

            /// <summary>
            /// The type name and assembly name are joined into an assembly-qualified name; if
            /// Type.GetType cannot resolve it, it returns null, which is not in the list, so the
            /// same SerializationException is thrown and Deserialize stops.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (Array.IndexOf(_allowedTypes, type) < 0)
                    throw new SerializationException("Type not allowed in a state file: " + typeName);
                return type;
            }
        }

        /// <summary>
        /// Returns the File.Exists result, which is also false for a null or empty path, an invalid
        /// path, or a file the caller has no permission to see.
        /// </summary>
        private bool bCheckIfSettingsFileExists(String sSettingsPath)
        {
            if (File.Exists(sSettingsPath))
            {
                return true;
            }
            return false;
        }

        #endregion
    }
}
