/*
 * Runs one pass of the manager's queued online work for a given action. It first creates the
 * plugin-backed online handler if needed, then waits on ResumeSignal and walks the upload list and
 * the download list. For each file it starts a worker thread, or a worker for a group of small
 * files, and limits how many run at once with semaphores sized from MaxTransfer. A pause, newly
 * appended files or leftover entries make it join its running workers and call itself again; some
 * of those re-entries are capped through the shared nMaxRecursiveCall counter. It also serves
 * directory listing, user creation and the GeneralSOAPFunction call, sends the last two results
 * back as pipe messages, and decrements the shared iActionPending count for actions other than
 * Upload, Download and Delete.
 */
using System;
using System.IO;
using System.Xml;
using System.Timers;
using System.Drawing;
using System.Net.Mime;
using System.Threading;
using LanreNor;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections.Generic;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Timeline.Online;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Which sections run depends on enumActionType. Upload and Resume reach the upload list,
        /// Download and Resume reach the download list, and ListFiles, CreateUser and MetaFunction
        /// each reach their own block. Resume can pass through both transfer sections in one call.
        /// The method returns nothing and reports failures only through logging.
        /// </summary>
        private void vProcessActions(OnlineAction enumActionType)
        {
            // Any exception thrown below is caught by the single handler at the end and logged.
            // The remaining sections are then skipped, and so is the iActionPending decrement at
            // the bottom. Worker threads already started keep running and are not joined on that
            // path.
            try
            {

                // Each log call checks ologger for null first, so logging is optional in this part
                // of the method. Several later blocks call ologger directly without that check.
                if (ologger != null)
                {
                    ologger.LogToFile("Entering Process Action Method for Action :: " + enumActionType, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                }

                // The handler is built lazily from the PluginName and ClassName settings.
                // Resetting bSetSettingCalled makes every new instance receive PluginSettings
                // once, further down, before any work is sent to it.
                if (onlineObject == null)
                {
                    onlineObject = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);
                    bSetSettingCalled = false;
                    if (onlineObject != null)
                    {
                        // The error handler is attached only when creation succeeded. A null
                        // handler leads to the early return just below.
                        onlineObject.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                    }
                    // The resume timer is created once and reused by later handler creations. This
                    // code only configures it and does not start it.
                    if (oConnectionResumeTimer == null)
                    {
                        oConnectionResumeTimer = new System.Timers.Timer();
                        // The interval is in milliseconds, so 60000.0 fires every 60 seconds once
                        // the timer is enabled.
                        oConnectionResumeTimer.Interval = 60000.0;
                        oConnectionResumeTimer.Elapsed += new ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
                    }
                    // The network check runs only in the same call that creates the handler, and
                    // only for Upload, Download or Delete. A handler that already exists skips it.
                    if (enumActionType == OnlineAction.Upload || enumActionType == OnlineAction.Download || enumActionType == OnlineAction.Delete)
                    {
                        // GetIsNetworkAvailable reports whether any network interface is up. It
                        // does not test whether the remote service can be reached.
                        bool networkConnectionAvailiable = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                        if (!networkConnectionAvailiable)
                        {
                            // _actionsReleased makes sure ActionsLoaded is released at most once
                            // across all the places in this method that try it. The same guarded
                            // block appears again before each transfer loop.
                            if (_actionsReleased == false)
                            {
                                if (ActionsLoaded != null)
                                {
                                    try
                                    {
                                        // Mutex.ReleaseMutex throws when the calling thread does
                                        // not own the mutex. The empty catch swallows that, and
                                        // the flag is still set, so no later attempt is made.
                                        ActionsLoaded.ReleaseMutex();
                                    }
                                    catch (System.Exception ex)
                                    { }
                                    _actionsReleased = true;
                                }
                            }

                            // An error is reported when no network is found, but the method does
                            // not return here. It still goes on to wait on ResumeSignal and
                            // process the lists.
                            vSendErrorMessage(DalvoniaErrorCodes.CLIENT_MACHINE_NETWORK_INTERFACE_DISCONNECTED, "No Network Connection Availiable on Client Machine !!! ");
                        }
                    }

                }
                // When the handler could not be created, the call ends without doing work and
                // without touching iActionPending.
                if (onlineObject == null)
                    return;

                // WaitOne blocks while ResumeSignal is unset. The same wait is repeated before
                // each file in both loops and after the upload loop, so every stage holds at these
                // points until the signal is set.
                ResumeSignal.WaitOne();

                // Settings are pushed once per handler instance. The flag is cleared only where a
                // new instance is created above.
                if (!bSetSettingCalled)
                {
                    onlineObject.SetSettings(oSettings.PluginSettings);
                    bSetSettingCalled = true;
                }

                // The upload section needs a non-null, non-empty list and either Upload or Resume.
                // An empty list skips it entirely, including the serialization at its end.
                if (lstFilesToBeUploaded != null)
                {
                    if (lstFilesToBeUploaded.Count > 0)
                    {
                        if (enumActionType == OnlineAction.Upload || enumActionType == OnlineAction.Resume)
                        {
                            // Only a fresh Upload sorts the list. A Resume pass keeps the current
                            // order, so re-entries after a pause continue through the files in the
                            // order already set. The order comes from OnlineFile's own comparison.
                            if (enumActionType != OnlineAction.Resume)
                            {
                                if (ologger != null)
                                {
                                    ologger.LogToFile("BGIN UPLOAD FILES LIST SORT ASCENDING ", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Information);
                                }

                                lstFilesToBeUploaded.Sort();

                                if (ologger != null)
                                {
                                    ologger.LogToFile("END UPLOAD FILES LIST SORT ASCENDING ", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Information);
                                }
                            }
                            // The semaphore is created with 0 free slots and a maximum of
                            // MaxTransfer, then given MaxTransfer - 1 slots. The main thread
                            // starts a worker and then takes a slot. For example, with MaxTransfer
                            // 4 there are 3 free slots: workers one to three each take one, worker
                            // four is started and then the main thread blocks, so at most 4
                            // workers run before a slot is released. With MaxTransfer 1 it blocks
                            // after the first worker. A MaxTransfer below 1 makes the constructor
                            // throw.
                            if (oUploadSemaphore == null)
                            {
                                oUploadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
                                if (oSettings.MaxTransfer > 1)
                                {
                                    oUploadSemaphore.Release(oSettings.MaxTransfer - 1);
                                }

                                // The upload event handlers are attached in the same step that
                                // creates the semaphore. They are therefore subscribed only when
                                // the semaphore is first made, not on every pass.
                                if (onlineObject != null)
                                {
                                    onlineObject.UploadProgress += new OnlineHandlerBase.FileProgressDelegate(onlineObject_UploadProgress);
                                    onlineObject.UploadComplete += new OnlineHandlerBase.ProgressCompleteDelegate(onlineObject_UploadComplete);
                                    onlineObject.UploadMultiFilesComplete += new OnlineHandlerBase.MultiFilesCompleteDelegate(onlineObject_UploadMultiFilesComplete);
                                    onlineObject.Throttle += new OnlineHandlerBase.ThrottleDelegate(onlineObject_Throttle);
                                    onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                                    onlineObject.DeletedfilesFromWebEvent += new OnlineHandlerBase.DeletedFilesFromWebDelegate(onlineObject_DeletedfilesFromWebEvent);
                                    onlineObject.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                                }

                            }

                            // ActionsLoaded is released once the upload machinery is ready and
                            // before the first file is dispatched.
                            if (_actionsReleased == false)
                            {
                                if (ActionsLoaded != null)
                                {
                                    try
                                    {
                                        ActionsLoaded.ReleaseMutex();
                                    }
                                    catch (System.Exception ex)
                                    { }
                                    _actionsReleased = true;
                                }
                            }

                            // nCurrentCount is a snapshot of nOriginalUploadedCount. Whenever that
                            // field is found larger than the snapshot, other code has added files
                            // during this pass, and the method restarts.
                            int nCurrentCount = nOriginalUploadedCount;
                            long nTotalSize = 0;
                            // i counts positions in the snapshot being iterated, and lastIndex is
                            // the snapshot's final position. Together they let a group be flushed
                            // at the end of the list even when it is small.
                            int i = 0, lastIndex = lstFilesToBeUploaded.Count - 1;
                            // The group dictionary is a shared field, replaced for every pass. It
                            // is keyed by FileSource, so a second file with the same FileSource in
                            // one group makes Add throw, and the outer catch ends the call.
                            DicFilesLessThanMaxSize = new Dictionary<string, OnlineFile>(oSettings.MaxUploadedFilesPerGroup);
                            // This list holds only the workers started by this pass. It is joined
                            // before any re-entry and at the end.
                            List<Thread> oCurrentworkingThreadList = new List<Thread>();
                            // The loop runs over a ToArray copy, so removing entries from
                            // lstFilesToBeUploaded inside the loop does not break the enumeration.
                            foreach (OnlineFile onlineFile in lstFilesToBeUploaded.ToArray())
                            {
                                // bWorkingListCompleted stays false while files are still being
                                // dispatched. It is set true only after all workers of the pass
                                // have been joined.
                                bWorkingListCompleted = false;
                                ResumeSignal.WaitOne();
                                // On a pause, every worker of this pass is joined, the flag is
                                // cleared and the method re-enters as Resume, which skips the
                                // sort. Each such re-entry adds one to nMaxRecursiveCall. On the
                                // 301st the counter is reset to 0 and the call simply returns with
                                // no re-entry.
                                if (bOperationPaused)
                                {
                                    foreach (Thread th in oCurrentworkingThreadList)
                                    {
                                        th.Join();
                                    }
                                    oCurrentworkingThreadList.Clear();
                                    bOperationPaused = false;
                                    nMaxRecursiveCall++;
                                    if (nMaxRecursiveCall <= 300)
                                    {
                                        vProcessActions(OnlineAction.Resume);
                                        return;
                                    }
                                    else
                                    {
                                        nMaxRecursiveCall = 0;
                                        return;
                                    }
                                }
                                // Only Pending files are dispatched by size. Files in any other
                                // status go to the resumed-upload handling further down.
                                if (onlineFile.FileStatus == OnlineFileStatus.Pending)
                                {
                                    // A file of at least MaxUploadFileSize, or one with
                                    // DisableMerge set, is never grouped. For example, with a 10
                                    // MB limit a 12 MB file goes alone, and so does a 1 MB file
                                    // that has DisableMerge set.
                                    if (onlineFile.FileSize >= oSettings.MaxUploadFileSize || onlineFile.DisableMerge)
                                    {
                                        // A solo upload needs both FileName and FileSource to
                                        // exist. When FileName exists but FileSource does not,
                                        // FileName itself is deleted and the entry stays in both
                                        // lists. When FileName is missing, the entry is dropped
                                        // from both lists and FileName with ".gsxml" appended is
                                        // deleted.
                                        if (File.Exists(onlineFile.FileName))
                                        {
                                            if (File.Exists(onlineFile.FileSource))
                                            {
                                                // The worker receives the OnlineFile as its start
                                                // parameter and is named after FileName. It is
                                                // tracked both in the local list, for joining, and
                                                // in the shared oCurrentlyRunnigActionThreads list,
                                                // under that list's lock.
                                                Thread singleFileUploadThread = new Thread(new ParameterizedThreadStart(vUploadSingleFile));
                                                singleFileUploadThread.Name = onlineFile.FileName;
                                                singleFileUploadThread.Start(onlineFile);
                                                oCurrentworkingThreadList.Add(singleFileUploadThread);

                                                lock (oCurrentlyRunnigActionThreads)
                                                {
                                                    oCurrentlyRunnigActionThreads.Add(singleFileUploadThread);
                                                }

                                                // bSemaphoreWaiting is raised just before the main
                                                // thread blocks for a transfer slot. The empty
                                                // finally has no effect.
                                                bSemaphoreWaiting = true;
                                                try
                                                {
                                                    oUploadSemaphore.WaitOne();
                                                }
                                                finally
                                                {

                                                }

                                                // The pause flag is checked again after a slot is
                                                // obtained, because it can change while the main
                                                // thread is blocked. The handling matches the check
                                                // at the top of the loop.
                                                if (this.bOperationPaused)
                                                {
                                                    this.bOperationPaused = false;
                                                    foreach (Thread th in oCurrentworkingThreadList)
                                                    {
                                                        th.Join();
                                                    }

                                                    oCurrentworkingThreadList.Clear();

                                                    nMaxRecursiveCall++;
                                                    if (nMaxRecursiveCall <= 300)
                                                    {
                                                        vProcessActions(OnlineAction.Resume);
                                                        return;
                                                    }
                                                    else
                                                    {
                                                        nMaxRecursiveCall = 0;
                                                        return;
                                                    }
                                                }
                                                else if (nCurrentCount < this.nOriginalUploadedCount)
                                                {
                                                    if (ologger != null)
                                                    {
                                                        ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                    }
                                                    // New files were found while waiting. The pass
                                                    // decrements iActionPending, joins its workers and
                                                    // re-enters with the same action type, so a fresh
                                                    // Upload sorts the grown list again. This re-entry
                                                    // does not count toward the 300 cap.
                                                    bUploadAppended = false;
                                                    Interlocked.Decrement(ref this.iActionPending);
                                                    foreach (Thread th in oCurrentworkingThreadList)
                                                    {
                                                        th.Join();
                                                    }
                                                    oCurrentworkingThreadList.Clear();
                                                    vProcessActions(enumActionType);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    // File.Delete does not throw when the file is
                                                    // absent. Failures such as a locked file are only
                                                    // logged, and processing continues with the next
                                                    // file.
                                                    File.Delete(onlineFile.FileName);
                                                    if (ologger != null)
                                                    {
                                                        ologger.LogToFile(" ------------------------------ Delete the GSXML for the file  since its source does not exists    ----------------------::: " + onlineFile.FileName, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                    }
                                                }
                                                catch (System.Exception ex)
                                                {

                                                    if (ologger != null)
                                                    {
                                                        ologger.LogToFile(" ------------------------------ Cannot Delete the GSXmL for the file " + onlineFile.FileName + "  ----------------------::: EX.Message " + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Each list is locked on itself while the entry is
                                            // removed, the same locking used everywhere the lists
                                            // are changed in this method.
                                            lock (lstActionFiles)
                                            {
                                                lstActionFiles.Remove(onlineFile.FileSource);
                                            }

                                            lock (lstFilesToBeUploaded)
                                            {
                                                lstFilesToBeUploaded.Remove(onlineFile);
                                            }
                                            try
                                            {
                                                // File.Delete does not throw when the ".gsxml" file
                                                // is absent. Other failures are logged and
                                                // processing continues.
                                                File.Delete(onlineFile.FileName + ".gsxml");
                                                if (ologger != null)
                                                {
                                                    ologger.LogToFile(" ------------------------------ Delete the GSXML for the file  since its source does not exists    ----------------------::: " + onlineFile.FileName, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {

                                                if (ologger != null)
                                                {
                                                    ologger.LogToFile(" ------------------------------ Cannot Delete the GSXmL for the file " + onlineFile.FileName + "  ----------------------::: EX.Message " + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {

                                        // If the previous group was left full, it is reset before
                                        // the next file is added, so a group never exceeds
                                        // MaxUploadedFilesPerGroup entries.
                                        if (DicFilesLessThanMaxSize.Count == oSettings.MaxUploadedFilesPerGroup)
                                        {
                                            DicFilesLessThanMaxSize.Clear();
                                            nTotalSize = 0;
                                        }
                                        // Only a file whose FileName still exists joins the group
                                        // and adds to the running total. A missing one is removed
                                        // from both lists instead.
                                        if (File.Exists(onlineFile.FileName))
                                        {
                                            DicFilesLessThanMaxSize.Add(onlineFile.FileSource, onlineFile);
                                            nTotalSize += onlineFile.FileSize;
                                        }
                                        else
                                        {
                                            lock (lstActionFiles)
                                            {
                                                lstActionFiles.Remove(onlineFile.FileSource);
                                            }
                                            lock (lstFilesToBeUploaded)
                                            {
                                                lstFilesToBeUploaded.Remove(onlineFile);
                                            }
                                            try
                                            {
                                                File.Delete(onlineFile.FileName + ".gsxml");
                                                if (ologger != null)
                                                {
                                                    ologger.LogToFile(" ------------------------------ Delete the GSXML for the file  since its source does not exists    ----------------------::: " + onlineFile.FileName, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {

                                                if (ologger != null)
                                                {
                                                    ologger.LogToFile(" ------------------------------ Cannot Delete the GSXmL for the file " + onlineFile.FileName + "  ----------------------::: EX.Message " + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                }
                                            }
                                        }

                                        // A group is flushed when any of these holds: its total
                                        // size reaches MaxUploadFileSize; it holds
                                        // MaxUploadedFilesPerGroup files; this is the last
                                        // snapshot position; or the next entry in the live list is
                                        // large enough to go alone. Example with a 10 MB limit:
                                        // files of 3, 4 and 4 MB reach 11 MB on the third and
                                        // flush together. A 2 MB file followed by a 15 MB one
                                        // flushes alone.
                                        if (DicFilesLessThanMaxSize.Count > 0)
                                        {
                                            if (nTotalSize >= oSettings.MaxUploadFileSize || DicFilesLessThanMaxSize.Count == oSettings.MaxUploadedFilesPerGroup || lastIndex == i || (lstFilesToBeUploaded.IndexOf(onlineFile) < lstFilesToBeUploaded.Count - 1 && lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(onlineFile) + 1].FileSize >= oSettings.MaxUploadFileSize))
                                            {
                                                // A group of one that is not a thumbnail is uploaded
                                                // through the single-file path instead. A lone
                                                // thumbnail still goes through the multi-file
                                                // worker.
                                                if (DicFilesLessThanMaxSize.Count == 1 && onlineFile.IsThumbnailFile == false)
                                                {
                                                    if (File.Exists(onlineFile.FileName))
                                                    {
                                                        // This worker is not given a name, unlike the other
                                                        // single-file starts in this method.
                                                        Thread singleFileUploadThread = new Thread(new ParameterizedThreadStart(vUploadSingleFile));
                                                        singleFileUploadThread.Start(onlineFile);
                                                        oCurrentworkingThreadList.Add(singleFileUploadThread);
                                                        lock (oCurrentlyRunnigActionThreads)
                                                        {
                                                            oCurrentlyRunnigActionThreads.Add(singleFileUploadThread);
                                                        }
                                                        bSemaphoreWaiting = true;
                                                        try
                                                        {
                                                            oUploadSemaphore.WaitOne();
                                                        }
                                                        finally
                                                        {

                                                        }

                                                        if (this.bOperationPaused)
                                                        {
                                                            this.bOperationPaused = false;
                                                            foreach (Thread th in oCurrentworkingThreadList)
                                                            {
                                                                th.Join();
                                                            }
                                                            oCurrentworkingThreadList.Clear();
                                                            nMaxRecursiveCall++;
                                                            if (nMaxRecursiveCall <= 300)
                                                            {
                                                                vProcessActions(OnlineAction.Resume);
                                                                return;
                                                            }
                                                            else
                                                            {
                                                                nMaxRecursiveCall = 0;
                                                                return;
                                                            }
                                                        }
                                                        else if (nCurrentCount < this.nOriginalUploadedCount)
                                                        {
                                                            if (ologger != null)
                                                            {
                                                                ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                            }
                                                            bUploadAppended = false;
                                                            Interlocked.Decrement(ref this.iActionPending);
                                                            foreach (Thread th in oCurrentworkingThreadList)
                                                            {
                                                                th.Join();

                                                            }
                                                            oCurrentworkingThreadList.Clear();

                                                            vProcessActions(enumActionType);
                                                            return;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The file disappeared between grouping and
                                                        // dispatch, so it is dropped from both lists without
                                                        // being uploaded.
                                                        lock (lstActionFiles)
                                                        {
                                                            lstActionFiles.Remove(onlineFile.FileSource);
                                                        }
                                                        lock (lstFilesToBeUploaded)
                                                        {
                                                            lstFilesToBeUploaded.Remove(onlineFile);
                                                        }
                                                    }

                                                }
                                                else
                                                {
                                                    // The worker receives the shared dictionary instance
                                                    // itself. The main thread waits on UploadSignal and
                                                    // then for a semaphore slot. Only after both waits
                                                    // is the same instance cleared below, ready for the
                                                    // next group.
                                                    Thread mutiplesFilesUploadThread = new Thread(new ParameterizedThreadStart(vUploadMultipleFiles));
                                                    mutiplesFilesUploadThread.Start(DicFilesLessThanMaxSize);
                                                    oCurrentworkingThreadList.Add(mutiplesFilesUploadThread);
                                                    lock (oCurrentlyRunnigActionThreads)
                                                    {
                                                        oCurrentlyRunnigActionThreads.Add(mutiplesFilesUploadThread);
                                                    }
                                                    // UploadSignal is waited on before the semaphore.
                                                    // The main thread therefore holds until the
                                                    // multi-file worker signals, and only then takes a
                                                    // transfer slot.
                                                    UploadSignal.WaitOne();
                                                    bSemaphoreWaiting = true;
                                                    oUploadSemaphore.WaitOne();
                                                    if (this.bOperationPaused)
                                                    {
                                                        this.bOperationPaused = false;
                                                        foreach (Thread th in oCurrentworkingThreadList)
                                                        {
                                                            th.Join();
                                                        }
                                                        oCurrentworkingThreadList.Clear();
                                                        nMaxRecursiveCall++;
                                                        if (nMaxRecursiveCall <= 300)
                                                        {
                                                            vProcessActions(OnlineAction.Resume);
                                                            return;
                                                        }
                                                        else
                                                        {
                                                            nMaxRecursiveCall = 0;
                                                            return;
                                                        }
                                                    }
                                                    else if (nCurrentCount < this.nOriginalUploadedCount)
                                                    {

                                                        if (ologger != null)
                                                        {
                                                            ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                                        }
                                                        bUploadAppended = false;
                                                        Interlocked.Decrement(ref this.iActionPending);
                                                        foreach (Thread th in oCurrentworkingThreadList)
                                                        {
                                                            th.Join();
                                                        }
                                                        oCurrentworkingThreadList.Clear();
                                                        vProcessActions(enumActionType);
                                                        return;
                                                    }
                                                }
                                                // The group is emptied and its running total reset
                                                // after every flush, whether it went out as a single
                                                // file or as a batch.
                                                DicFilesLessThanMaxSize.Clear();
                                                nTotalSize = 0;
                                            }
                                        }
                                    }
                                    // i advances once per snapshot entry in both branches, so the
                                    // lastIndex comparison stays aligned with the copy being
                                    // iterated.
                                    i++;
                                }
                                else
                                {
                                    i++;
                                    if (ologger != null)
                                    {
                                        ologger.LogToFile("onlineFile.FileStatus ELSE :::::   ::: " + onlineFile.FileStatus.ToString(), JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                    }

                                    // A file that is not Pending is re-uploaded only when
                                    // bUploadResumed is set and bUploadAppended is not. If the
                                    // upload was resumed but files were appended, the file is left
                                    // as it is. If it was not resumed, the file is removed from
                                    // both lists.
                                    if (bUploadResumed)
                                    {
                                        if (!bUploadAppended)
                                        {
                                            if (ologger != null)
                                            {
                                                ologger.LogToFile(" Entering Pending Case  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                            }
                                            // Entries whose trimmed SubFilesNames is exactly
                                            // "Compressed" are skipped here and stay in the lists.
                                            // Any other value goes through the single-file worker.
                                            if (onlineFile.SubFilesNames.Trim() != "Compressed")
                                            {
                                                if (File.Exists(onlineFile.FileName))
                                                {
                                                    Thread singleFileUploadThread = new Thread(new ParameterizedThreadStart(vUploadSingleFile));
                                                    singleFileUploadThread.Name = onlineFile.FileName;
                                                    singleFileUploadThread.Start(onlineFile);
                                                    oCurrentworkingThreadList.Add(singleFileUploadThread);
                                                    lock (oCurrentlyRunnigActionThreads)
                                                    {
                                                        oCurrentlyRunnigActionThreads.Add(singleFileUploadThread);
                                                    }
                                                    // A non-empty SubFilesNames adds a wait on
                                                    // UploadSignal before the transfer slot is taken,
                                                    // the same order used for multi-file groups.
                                                    if (!String.IsNullOrEmpty(onlineFile.SubFilesNames.Trim()))
                                                    {
                                                        UploadSignal.WaitOne();
                                                    }
                                                    bSemaphoreWaiting = true;
                                                    try
                                                    {
                                                        oUploadSemaphore.WaitOne();
                                                    }
                                                    finally
                                                    {

                                                    }

                                                    if (this.bOperationPaused)
                                                    {
                                                        this.bOperationPaused = false;
                                                        foreach (Thread th in oCurrentworkingThreadList)
                                                        {
                                                            th.Join();
                                                        }
                                                        oCurrentworkingThreadList.Clear();
                                                        nMaxRecursiveCall++;
                                                        if (nMaxRecursiveCall <= 300)
                                                        {
                                                            vProcessActions(OnlineAction.Resume);
                                                            return;
                                                        }
                                                        else
                                                        {
                                                            nMaxRecursiveCall = 0;
                                                            return;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    lock (lstActionFiles)
                                                    {
                                                        lstActionFiles.Remove(onlineFile.FileSource);
                                                    }
                                                    lock (lstFilesToBeUploaded)
                                                    {
                                                        lstFilesToBeUploaded.Remove(onlineFile);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The file will not be uploaded in this state, so it
                                        // leaves both lists. The log records its FileName.
                                        lock (lstActionFiles)
                                        {
                                            lstActionFiles.Remove(onlineFile.FileSource);
                                        }
                                        lock (lstFilesToBeUploaded)
                                        {
                                            lstFilesToBeUploaded.Remove(onlineFile);
                                        }
                                        if (ologger != null)
                                        {
                                            ologger.LogToFile("Removing the file ::: " + onlineFile.FileName + "" + "From the Lists becouse it will not be uploaded ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                        }
                                    }
                                }

                            }

                            // After dispatch ends, the main thread waits for ResumeSignal again
                            // and then joins every worker of the pass. The log reports the list
                            // count before and after the join.
                            ResumeSignal.WaitOne();
                            if (ologger != null)
                            {
                                ologger.LogToFile("Waiting in the main Thread to complete the files :: List files Count :: " + lstFilesToBeUploaded.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                            }
                            foreach (Thread th in oCurrentworkingThreadList)
                            {
                                th.Join();
                            }
                            oCurrentworkingThreadList.Clear();
                            if (ologger != null)
                            {
                                ologger.LogToFile("Waiting in the main Thread Removed  :: List files Count :: " + lstFilesToBeUploaded.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                            }
                            // After all workers are joined, the appended-files check and the
                            // leftover check decide whether the pass repeats or the list is
                            // serialized.
                            bWorkingListCompleted = true;
                            // Files added during the pass cause a full re-entry with the same
                            // action. That re-entry does not count toward nMaxRecursiveCall.
                            if (nCurrentCount < this.nOriginalUploadedCount)
                            {
                                if (ologger != null)
                                {
                                    ologger.LogToFile("New files Detected to Upload List  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                }
                                bUploadAppended = false;
                                Interlocked.Decrement(ref this.iActionPending);
                                vProcessActions(enumActionType);
                                return;
                            }

                            // Entries still in the list after all workers finish cause another
                            // pass. Each pass counts toward the cap, and on the 301st the counter
                            // resets and the method returns without serializing.
                            if (lstFilesToBeUploaded.Count > 0)
                            {
                                bUploadAppended = false;

                                nMaxRecursiveCall++;
                                if(nMaxRecursiveCall<=300)
                                {
                                    vProcessActions(enumActionType);
                                    return;
                                }
                                else
                                {
                                    nMaxRecursiveCall = 0;
                                    return;
                                }
                            }

                            if (ologger != null)
                            {
                                ologger.LogToFile("Exiting the CONDITION AND PREPAR TO SERIALIZE  List Action Files Count :::" + lstActionFiles.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                            }

                            // The action file list is serialized only when the upload list ends up
                            // empty and no new files were detected.
                            nSerializeActionFileList();
                        }

                    }
                }

                // The download section mirrors the upload flow, using the MaxDownloadFileSize and
                // MaxDownloadedFilesPerGroup settings and DownloadSignal.
                if (lstFilesToBeDownloiadedFromLink != null)
                {
                    if (lstFilesToBeDownloiadedFromLink.Count > 0)
                    {
                        if (enumActionType == OnlineAction.Download || enumActionType == OnlineAction.Resume)
                        {
                            // A fresh Download sorts the list unless bDownloadResumed is set. A
                            // Resume pass neither sorts nor changes the connection limit.
                            if (enumActionType != OnlineAction.Resume)
                            {
                                if (!bDownloadResumed)
                                {
                                    lstFilesToBeDownloiadedFromLink.Sort();
                                }
                                // ServicePointManager.DefaultConnectionLimit is a process-wide
                                // setting. Raising it to 100 lets up to 100 concurrent connections
                                // per host be opened through that stack, not only by this manager.
                                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                            }

                            // The same DicFilesLessThanMaxSize field is reused for download
                            // groups, now sized by MaxDownloadedFilesPerGroup. Duplicate
                            // FileSource keys throw in the same way as for uploads.
                            DicFilesLessThanMaxSize = new Dictionary<string, OnlineFile>(oSettings.MaxDownloadedFilesPerGroup);
                            long nTotalSize = 0;
                            // The download semaphore is separate from the upload one, so each
                            // direction gets its own MaxTransfer slots. It follows the same
                            // 0-then-release setup: MaxTransfer 4 gives 3 free slots.
                            if (oDownLoadSemaphore == null)
                            {
                                oDownLoadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
                                if (oSettings.MaxTransfer > 1)
                                {
                                    oDownLoadSemaphore.Release(oSettings.MaxTransfer - 1);
                                }

                                if (onlineObject != null)
                                {
                                    onlineObject.DownloadProgress += new OnlineHandlerBase.FileProgressDelegate(onlineObject_DownloadProgress);
                                    onlineObject.ProgressDownloadSingleComplete += new OnlineHandlerBase.ProgressDownloadSingleCompleteDelegate(onlineObject_DownloadComplete);
                                    onlineObject.DownloadAborted += new OnlineHandlerBase.DownloadAbortedDelegate(onlineObject_DownloadAborted);
                                    onlineObject.DownloadMultiFilesComplete += new OnlineHandlerBase.MultiFilesCompleteDelegate(onlineObject_DownloadMultiFilesComplete);
                                    onlineObject.Throttle += new OnlineHandlerBase.ThrottleDelegate(onlineObject_Throttle);
                                    onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                                }
                            }


                            // ActionsLoaded is released here too if neither earlier point released
                            // it.
                            if (_actionsReleased == false)
                            {
                                if (ActionsLoaded != null)
                                {
                                    try
                                    {
                                        ActionsLoaded.ReleaseMutex();
                                    }
                                    catch (System.Exception ex)
                                    { }
                                    _actionsReleased = true;
                                }
                            }

                            int i = 0;
                            int lastIndex = lstFilesToBeDownloiadedFromLink.Count - 1;
                            // The download snapshot works like the upload one.
                            // nOriginalDownloadCount growing past nCurrentCount triggers a restart
                            // after the workers are joined.
                            int nCurrentCount = nOriginalDownloadCount;
                            List<Thread> oCurrentworkingsThreadList = new List<Thread>();
                            // The loop iterates a copy for the same reason as the upload loop.
                            // Pause checks and the 300 cap behave identically.
                            foreach (OnlineFile onlineFile in lstFilesToBeDownloiadedFromLink.ToArray())
                            {
                                ResumeSignal.WaitOne();

                                if (this.bOperationPaused)
                                {
                                    foreach (Thread th in oCurrentworkingsThreadList)
                                    {
                                        th.Join();
                                    }
                                    oCurrentworkingsThreadList.Clear();
                                    bOperationPaused = false;
                                    nMaxRecursiveCall++;
                                    if (nMaxRecursiveCall <= 300)
                                    {
                                        vProcessActions(OnlineAction.Resume);
                                        return;
                                    }
                                    else
                                    {
                                        nMaxRecursiveCall = 0;
                                        return;
                                    }
                                }
                                // A FileSize of exactly -99 sends the file straight to a
                                // single-file download with DisableMerge cleared. It bypasses the
                                // size comparison and grouping, then moves to the next file.
                                if (onlineFile.FileSize == -99)
                                {
                                    onlineFile.DisableMerge = false;
                                    Thread singleFileuDwoadThread = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                                    singleFileuDwoadThread.Name = onlineFile.FileDestination;
                                    oCurrentworkingsThreadList.Add(singleFileuDwoadThread);
                                    singleFileuDwoadThread.Start(onlineFile);
                                    lock (oCurrentlyRunnigActionThreads)
                                    {
                                        oCurrentlyRunnigActionThreads.Add(singleFileuDwoadThread);
                                    }

                                    bSemaphoreWaiting = true;
                                    try
                                    {
                                        oDownLoadSemaphore.WaitOne();
                                    }
                                    finally
                                    {

                                    }

                                    if (this.bOperationPaused)
                                    {
                                        foreach (Thread th in oCurrentworkingsThreadList)
                                        {
                                            th.Join();

                                        }
                                        oCurrentworkingsThreadList.Clear();
                                        bOperationPaused = false;
                                        nMaxRecursiveCall++;
                                        if (nMaxRecursiveCall <= 300)
                                        {
                                            vProcessActions(OnlineAction.Resume);
                                            return;
                                        }
                                        else
                                        {
                                            nMaxRecursiveCall = 0;
                                            return;
                                        }
                                    }
                                    i++;
                                    continue;
                                }
                                // A file at or above MaxDownloadFileSize is downloaded alone with
                                // DisableMerge cleared. This branch calls ologger without a null
                                // check.
                                if (onlineFile.FileSize >= oSettings.MaxDownloadFileSize)
                                {
                                    ologger.LogToFile("Adding File to the Download Dictionary(Large Files) ::: " + onlineFile.FileSource + "" + "File Size ::: " + onlineFile.FileSize, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                    onlineFile.DisableMerge = false;
                                    Thread singleFileuDwoadThread = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                                    singleFileuDwoadThread.Name = onlineFile.FileDestination;
                                    oCurrentworkingsThreadList.Add(singleFileuDwoadThread);
                                    singleFileuDwoadThread.Start(onlineFile);
                                    lock (oCurrentlyRunnigActionThreads)
                                    {
                                        oCurrentlyRunnigActionThreads.Add(singleFileuDwoadThread);
                                    }

                                    bSemaphoreWaiting = true;
                                    try
                                    {
                                        oDownLoadSemaphore.WaitOne();
                                    }
                                    finally
                                    {

                                    }

                                    if (this.bOperationPaused)
                                    {
                                        foreach (Thread th in oCurrentworkingsThreadList)
                                        {
                                            th.Join();

                                        }
                                        oCurrentworkingsThreadList.Clear();
                                        bOperationPaused = false;
                                        nMaxRecursiveCall++;
                                        if (nMaxRecursiveCall <= 300)
                                        {
                                            vProcessActions(OnlineAction.Resume);
                                            return;
                                        }
                                        else
                                        {
                                            nMaxRecursiveCall = 0;
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // A full leftover group is reset before the next file is
                                    // added, capping groups at MaxDownloadedFilesPerGroup.
                                    if (DicFilesLessThanMaxSize.Count == oSettings.MaxDownloadedFilesPerGroup)
                                    {
                                        DicFilesLessThanMaxSize.Clear();
                                        nTotalSize = 0;
                                    }

                                    ologger.LogToFile("Adding File to the Download Dictionary(Small Files) ::: " + onlineFile.FileSource + "" + "File Size ::: " + onlineFile.FileSize, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                    // Grouped files are marked DisableMerge true. If the group
                                    // flushes with only this file, the flag is switched back to
                                    // false before the single-file download.
                                    onlineFile.DisableMerge = true;
                                    DicFilesLessThanMaxSize.Add(onlineFile.FileSource, onlineFile);
                                    nTotalSize += onlineFile.FileSize;

                                    // The flush conditions match the upload ones: total size
                                    // reaches the limit, the group count is full, this is the last
                                    // snapshot entry, or the next live entry is large. For
                                    // example, with a 10 MB limit, files of 6 and 5 MB flush as a
                                    // pair at 11 MB.
                                    if (nTotalSize >= oSettings.MaxDownloadFileSize || DicFilesLessThanMaxSize.Count == oSettings.MaxDownloadedFilesPerGroup || lastIndex == i || (lstFilesToBeDownloiadedFromLink.IndexOf(onlineFile) < lstFilesToBeDownloiadedFromLink.Count - 1 && lstFilesToBeDownloiadedFromLink[lstFilesToBeDownloiadedFromLink.IndexOf(onlineFile) + 1].FileSize >= oSettings.MaxDownloadFileSize))
                                    {
                                        // Unlike the upload path, a one-file download group always
                                        // goes through the single-file worker; there is no
                                        // thumbnail exception here.
                                        if (DicFilesLessThanMaxSize.Count == 1)
                                        {
                                            ologger.LogToFile("Adding File to the Download Dictionary(Small Files(Single)) ::: " + onlineFile.FileSource + "" + "File Size ::: " + onlineFile.FileSize, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                            onlineFile.DisableMerge = false;
                                            Thread singleFileuDwoadThread = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                                            singleFileuDwoadThread.Name = onlineFile.FileDestination;
                                            oCurrentworkingsThreadList.Add(singleFileuDwoadThread);
                                            singleFileuDwoadThread.Start(onlineFile);
                                            lock (oCurrentlyRunnigActionThreads)
                                            {
                                                oCurrentlyRunnigActionThreads.Add(singleFileuDwoadThread);
                                            }

                                            bSemaphoreWaiting = true;
                                            try
                                            {
                                                oDownLoadSemaphore.WaitOne();
                                            }
                                            finally
                                            {

                                            }

                                            if (this.bOperationPaused)
                                            {
                                                foreach (Thread th in oCurrentworkingsThreadList)
                                                {
                                                    th.Join();

                                                }
                                                oCurrentworkingsThreadList.Clear();
                                                bOperationPaused = false;
                                                nMaxRecursiveCall++;
                                                if (nMaxRecursiveCall <= 300)
                                                {
                                                    vProcessActions(OnlineAction.Resume);
                                                    return;
                                                }
                                                else
                                                {
                                                    nMaxRecursiveCall = 0;
                                                    return;
                                                }
                                            }

                                        }
                                        else
                                        {
                                            // This branch waits only on DownloadSignal and takes
                                            // no download semaphore slot, unlike the single-file
                                            // paths. The dictionary handed to the worker is
                                            // cleared after that signal.
                                            Thread mutiplesFileDownloadThread = new Thread(new ParameterizedThreadStart(vDownLoadMultipleFiles));
                                            oCurrentworkingsThreadList.Add(mutiplesFileDownloadThread);
                                            mutiplesFileDownloadThread.Start(DicFilesLessThanMaxSize);
                                            lock (oCurrentlyRunnigActionThreads)
                                            {
                                                oCurrentlyRunnigActionThreads.Add(mutiplesFileDownloadThread);
                                            }
                                            bSemaphoreWaiting = true;
                                            DownloadSignal.WaitOne();

                                            if (this.bOperationPaused)
                                            {
                                                foreach (Thread th in oCurrentworkingsThreadList)
                                                {
                                                    th.Join();

                                                }
                                                oCurrentworkingsThreadList.Clear();
                                                bOperationPaused = false;
                                                nMaxRecursiveCall++;
                                                if (nMaxRecursiveCall <= 300)
                                                {
                                                    vProcessActions(OnlineAction.Resume);
                                                    return;
                                                }
                                                else
                                                {
                                                    nMaxRecursiveCall = 0;
                                                    return;
                                                }
                                            }

                                        }

                                        // The group is emptied and its running total reset after
                                        // each flush.
                                        DicFilesLessThanMaxSize.Clear();
                                        nTotalSize = 0;

                                    }
                                }
                                i++;

                            }

                            // The same message is logged before and after joining all download
                            // workers of the pass.
                            ologger.LogToFile("Waiting in the main Thread to complete the files :: List files Count :: " + lstFilesToBeDownloiadedFromLink.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);

                            foreach (Thread th in oCurrentworkingsThreadList)
                            {
                                th.Join();

                            }

                            oCurrentworkingsThreadList.Clear();

                            ologger.LogToFile("Waiting in the main Thread to complete the files :: List files Count :: " + lstFilesToBeDownloiadedFromLink.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);


                            // New download entries found after the join cause a re-entry with the
                            // same action. That re-entry does not count toward nMaxRecursiveCall.
                            if (nCurrentCount < this.nOriginalDownloadCount)
                            {
                                ologger.LogToFile("New files Detected to Download List  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                bDownloadAppended = false;
                                Interlocked.Decrement(ref this.iActionPending);
                                vProcessActions(enumActionType);
                                return;
                            }

                            // The main thread then blocks on DownloadOperationCompletedSignal. The
                            // appended-files check is repeated afterwards because the count can
                            // grow during that wait.
                            DownloadOperationCompletedSignal.WaitOne();

                            if (nCurrentCount < this.nOriginalDownloadCount)
                            {
                                ologger.LogToFile("New files Detected to Download List  ::: ", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Information);
                                bDownloadAppended = false;
                                Interlocked.Decrement(ref this.iActionPending);
                                vProcessActions(enumActionType);
                                return;
                            }

                            // Leftover download entries cause another pass. This re-entry does not
                            // touch nMaxRecursiveCall, so no 300 cap applies to it.
                            if (lstFilesToBeDownloiadedFromLink.Count > 0)
                            {
                                bDownloadAppended = false;
                                vProcessActions(enumActionType);
                                return;
                            }
                        }
                    }
                }

                // ListFiles reads two entries of sArrDirectoryListSettings: the first is passed
                // as-is, and the second becomes true only when it is exactly the lowercase string
                // "true". The array therefore needs at least two entries.
                if (sArrDirectoryListSettings != null && sArrDirectoryListSettings.Length > 0 && enumActionType == OnlineAction.ListFiles)
                {
                    // Removing each handler before adding it keeps a single subscription, since
                    // removing a delegate that was never added does nothing. Repeated ListFiles
                    // calls therefore do not stack duplicate callbacks.
                    onlineObject.ListFilesComplete -= new OnlineHandlerBase.ListFilesCompleteDelegate(onlineObject_PassListofFiles);
                    onlineObject.ListFilesComplete += new OnlineHandlerBase.ListFilesCompleteDelegate(onlineObject_PassListofFiles);
                    onlineObject.GetMachineInfoEvent -= new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                    onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                    onlineObject.ListFiles(sArrDirectoryListSettings[0], sArrDirectoryListSettings[1] == "true" ? true : false);
                }

                // CreateUser runs only when sCreateUserClientXML is set. Its error code and
                // message come back through out parameters and are wrapped in a response document.
                if (sCreateUserClientXML != null && enumActionType == OnlineAction.CreateUser)
                {
                    onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                    ologger.LogToFile("BEGIN Recieving Create User Result from XSPHandler", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Method);
                    String sretResult = String.Empty;
                    DalvoniaErrorCodes enCreateUserErrorCode;
                    // sretResult starts empty only to satisfy the compiler; the out parameters
                    // receive the real values.
                    onlineObject.CreateUser(sCreateUserClientXML, out enCreateUserErrorCode, out sretResult);

                    // The response must contain an OnlineApi/Response element. SelectSingleNode
                    // returns null when it is absent, and the first AppendChild would then throw
                    // into the outer catch.
                    XmlDocument oOPXml = xmlDocBuildResponse("CreateUserResult", sGUID, nID);

                    XmlElement oResponseElement = (XmlElement)oOPXml.SelectSingleNode("OnlineApi/Response");

                    XmlElement oErrorElement = oOPXml.CreateElement("ErrorCode");
                    // The error code is written as the numeric value of the enum member, not its
                    // name. For example, a member whose value is 5 is written as "5".
                    oErrorElement.InnerText = Convert.ToInt32(enCreateUserErrorCode).ToString();
                    oResponseElement.AppendChild(oErrorElement);

                    XmlElement oMessageElement = oOPXml.CreateElement("Message");
                    oMessageElement.InnerText = sretResult;
                    oResponseElement.AppendChild(oMessageElement);

                    ologger.LogToFile("BEGIN Sending Create User to Service using PipeClient MessaGE ::: " + oOPXml.OuterXml, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Method);
                    // The finished document is sent as a single string over the pipe client, with
                    // the second argument true.
                    vSendPipeMessage(oOPXml.OuterXml, true);
                    ologger.LogToFile("END Sending Create User to Service using PipeClient ", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);
                    ologger.LogToFile("END Recieving Create User Result from XSPHandler", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);

                }

                // MetaFunction passes sMetaFunctiontXML to GeneralSOAPFunction, which returns an
                // error code, a result and an action string.
                if (sMetaFunctiontXML != null && enumActionType == OnlineAction.MetaFunction)
                {
                    onlineObject.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                    ologger.LogToFile("BEGIN Recieving Meta Function Result from XSPHandler", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Method);
                    String sretResult = string.Empty;
                    DalvoniaErrorCodes enMetaFunctionErrorCode;
                    string sAction = String.Empty;
                    // The three out values fill ErrorCode, Message and Action in the reply built
                    // below.
                    onlineObject.GeneralSOAPFunction(sMetaFunctiontXML, out enMetaFunctionErrorCode, out sretResult, out sAction);

                    XmlDocument oOPXml = xmlDocBuildResponse("MetaResult", sGUID, nID);

                    XmlElement oResponseElement = (XmlElement)oOPXml.SelectSingleNode("OnlineApi/Response");

                    XmlElement oErrorElement = oOPXml.CreateElement("ErrorCode");
                    // InnerXml parses the assigned text as markup. A plain number is fine here,
                    // but sretResult and sAction below must be well-formed XML fragments, or an
                    // XmlException ends the call through the outer catch.
                    oErrorElement.InnerXml = Convert.ToInt32(enMetaFunctionErrorCode).ToString();                    
                    oResponseElement.AppendChild(oErrorElement);

                    XmlElement oMessageElement = oOPXml.CreateElement("Message");
                    // The result is inserted as XML, so markup in sretResult becomes child nodes
                    // of Message rather than escaped text.
                    oMessageElement.InnerXml = sretResult;
                    oResponseElement.AppendChild(oMessageElement);

                    // Action is appended inside Message, not directly under Response. It follows
                    // whatever nodes the result created.
                    XmlElement oActionElement = oOPXml.CreateElement("Action");
                    oActionElement.InnerXml = sAction;
                    oMessageElement.AppendChild(oActionElement);

                    // The reply is sent over the pipe client like the create-user one. The
                    // trailing log messages use activation wording.
                    vSendPipeMessage(oOPXml.OuterXml, true);
                    ologger.LogToFile("END Sending Activation to Service using PipeClient ", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);
                    ologger.LogToFile("END Recieving Activation Result from XSPHandler", JalteTra.LogActionStatus.End, JalteTra.LogActionType.Method);
                }

                // Only actions other than Upload, Download and Delete decrement iActionPending
                // here, which includes every Resume pass that reaches the end. Transfer actions
                // decrement it only on the appended-files paths above.
                if (enumActionType != OnlineAction.Upload && enumActionType != OnlineAction.Download && enumActionType != OnlineAction.Delete)
                {
                    Interlocked.Decrement(ref this.iActionPending);
                }
            }
            catch (System.Exception ex)
            {
                // The handler logs the message and the exception and rethrows nothing, so callers
                // never see the failure.
                if (ologger != null)
                {
                    ologger.LogException(ex.Message, ex);
                }
            }
        }

    }
}
