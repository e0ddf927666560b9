/*
 * Runs the restore behind the restore form. StartPopulation builds the restore list through a
 * hidden PopulateFiles form, fills in initial progress (including items already finished when
 * resuming a cold-storage job) and then starts StartRestore on its own thread. StartRestore starts
 * the status-report thread and a countdown of items still to restore. It then either starts
 * DownloadFeeder or, for cold storage, creates or resumes the job, sorts out items that need no
 * download and starts a feeder or list checker. Cold-storage file IDs that need no download go
 * into a lock-guarded abort list, which a five-minute timer drains into server abort requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;




using System.Security;
using System.Security.Principal;

using Transitions;

using LanreNor;

using System.Timers;

using Microsoft.Win32;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Sends the restore-started report, then the restore-completed report, each retried every
        /// 5 seconds until its sent flag turns true or the form closes. Neither flag is changed in
        /// this method, so the loops end only when something else sets them. Runs on its own
        /// thread, started by StartRestore.
        /// </summary>
        void ReportStatusThread()
        {
            // Switches this thread to the invariant culture, as StartRestore and StartPopulation
            // also do for theirs.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("");
            // Each report is built once and kept across retries, so it keeps the timestamp of its
            // first attempt, and for the stop report also the counts.
            StatusReport stubStatus = null;
            StatusReport stopStatus = null;

            while (!_startReportSent && !_bFormClosing)
            {
                try
                {
                    // The start report is only attempted once the wizard is on the progress or
                    // finish page; until then the loop just sleeps.
                    if (_CurrentPage == Pages.PageProgress || _CurrentPage == Pages.PageFinish)
                    {
                        if (stubStatus == null)
                        {
                            stubStatus = new StatusReport
                            {
                                Type = StatusReport.ReportType.RestoreStarted,
                                ReportDateUTC = DateTime.UtcNow
                            };
                        }

                        MachineInfo loginInfo = _restoreWorker.GetMachineInfo();
                        // Account email, password and machine GUID are all needed to load online
                        // settings; if any is missing, wait 5 seconds and retry. The continue
                        // re-checks the loop condition without reaching the sleep at the bottom.
                        if (loginInfo == null) { Thread.Sleep(5000); continue; }
                        if (string.IsNullOrEmpty(loginInfo.AccountEmail) || string.IsNullOrEmpty(loginInfo.AccountPassWord) ||
                            string.IsNullOrEmpty(loginInfo.MachineGUID)) { Thread.Sleep(5000); continue; }
                        var s = Settings.GetInstance();
                        s.LoadOnlineSettings(loginInfo.AccountEmail, loginInfo.AccountPassWord, loginInfo.MachineGUID, "", "", "");

                        // A fresh handler is created and subscribed on every attempt;
                        // OnStatusReportSuccess and OnStatusReportFailed receive the outcome.
                        var stubSend = new StatusReportOnlineHandler(s);
                        stubSend.SetStatus(stubStatus);
                        stubSend.eventStatusReportComplete += OnStatusReportSuccess;
                        stubSend.eventStatusReportError += OnStatusReportFailed;
                        stubSend.vSendOnlineHandlerRequest(loginInfo);

                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception sending restore start report", ex);
                }
                
                // After a send attempt, or while not yet on the right page, pause 5 seconds before
                // checking the flag again.
                if (!_startReportSent && !_bFormClosing)
                {
                    Thread.Sleep(5000);
                }
            }

            // Second phase: reached only after the start loop ends, so the completed report is
            // never attempted before the started report's loop has finished.
            while (!_stopReportSent && !_bFormClosing)
            {
                try
                {
                    // Zero-timeout check: the completed report waits until _sendCompleteResponse,
                    // created unsignaled in StartRestore, is set.
                    if (_sendCompleteResponse.WaitOne(0))
                    {
                        if (stopStatus == null)
                        {
                            // Takes _stopReportCount and _stopReportSize at the first attempt
                            // after the signal; later changes to those fields do not reach the
                            // retries.
                            stopStatus = new StatusReport
                            {
                                Type = StatusReport.ReportType.RestoreCompleted,
                                ReportDateUTC = DateTime.UtcNow,
                                JobRunCount = _stopReportCount,
                                JobRunSize = _stopReportSize
                            };
                        }

                        MachineInfo loginInfo = _restoreWorker.GetMachineInfo();
                        if (loginInfo == null) { Thread.Sleep(5000); continue; }
                        if (string.IsNullOrEmpty(loginInfo.AccountEmail) || string.IsNullOrEmpty(loginInfo.AccountPassWord) ||
                            string.IsNullOrEmpty(loginInfo.MachineGUID)) { Thread.Sleep(5000); continue; }
                        var s = Settings.GetInstance();
                        s.LoadOnlineSettings(loginInfo.AccountEmail, loginInfo.AccountPassWord, loginInfo.MachineGUID, "", "", "");

                        var stubSend = new StatusReportOnlineHandler(s);
                        stubSend.SetStatus(stopStatus);
                        stubSend.eventStatusReportComplete += OnStatusReportSuccess;
                        stubSend.eventStatusReportError += OnStatusReportFailed;
                        stubSend.vSendOnlineHandlerRequest(loginInfo);

                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception sending restore stop report", ex);
                }
                
                if (!_stopReportSent && !_bFormClosing)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Verifies every item in the restore list before a cold-storage restore and returns, keyed
        /// by restore ID, the items whose verification failed for any reason other than the file
        /// already existing. Items that already exist, or that can come from a matching hybrid
        /// copy, are completed here and queued for removal from the cold-storage job. An abort
        /// returns an empty dictionary.
        /// </summary>
        private Dictionary<ulong, RestoreWorkers.NonRestorableItems> GetNonRestorableItems()
        {
            CoreStaticMembers.ologger.LogToFile("Verifying files download requirements");
            var nonRestorableList = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>();

            var restoreIDs = _restoreWorker.GetRestoreListKeys();

            foreach (var restoreId in restoreIDs)
            {

                // Clearing on abort leaves the caller with Count 0, so no prompt is shown for a
                // partial list.
                if (IsAbort())
                {
                    nonRestorableList.Clear();
                    break;
                }

                RestoreFileInfoItem restoreItem = _restoreWorker.GetItemInRestoreListByID(restoreId);

                // When resuming a cold-storage restore, items finished in the earlier run are
                // skipped entirely.
                if (ContinueOldCSRestore)
                {
                    if (_restoreWorker.IsItemRestoreFinished(restoreId))
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has been restored", restoreItem.RestoreLocation));
                        continue;
                    }
                }

                RestoreWorkers.DownloadVerificationError verifyResult;
                // VerifyFileDownload may change restoreItem through ref; the item is written back
                // to the restore list right after, whatever the result.
                lock (_lockVerify)
                {
                    verifyResult = _restoreWorker.VerifyFileDownload(ref restoreItem);
                }
                _restoreWorker.AddOrUpdateItemInRestoreList(restoreId, restoreItem, true);

                #region doNotDownload

                if (verifyResult != RestoreWorkers.DownloadVerificationError.Download_Verify_Ok)
                {
                    // An existing target counts as success with reason AlreadyExist. It is
                    // reported only if not yet finished, so a finished item is not reported twice.
                    // Either way the ID goes to the abort list so the cold-storage job drops it.
                    if (verifyResult == RestoreWorkers.DownloadVerificationError.Download_Verify_Already_Exist)
                    {
                        if (!_restoreWorker.IsItemRestoreFinished(restoreId))
                        {
                            DownloadComplete(DalvoniaErrorCodes.WE_STATUS_SUCCESS, restoreId, RestoreErrors.AlreadyExist, false);
                            AddCSFileToAbortList(restoreId);
                        }
                        else
                        {
                            AddCSFileToAbortList(restoreId);
                        }
                        continue;
                    }

                    // Any other verification error is kept for the user to resolve in
                    // PromptNonRestorableItems.
                    var item = new RestoreWorkers.NonRestorableItems
                    {
                        Item = restoreItem,
                        ListKey = restoreId,
                        PreRestoreErr = verifyResult
                    };
                    nonRestorableList.Add(restoreId, item);

                }
                else if (!_restoreWorker.IsItemRestoreFinished(restoreId)) //if item restore has not finished, check hybrid restore if allowed
                {
                    Settings settings = Settings.GetInstance();
                    // Hybrid restore takes a local copy instead of downloading. It needs the
                    // option on and a hybrid location set, and is not used for version restores.
                    if (_restoreWorker.Options.sRestoreHybrid && !string.IsNullOrEmpty(_restoreWorker.Options.sHybridLocation) && !_restoreWorker.IsVersionRestore)
                    {
                        string copyPath = _restoreWorker.GetHybridPath(restoreItem);
                        FileInfo copyInfo;
                        if (File.Exists(copyPath))
                        {
                            copyInfo = new FileInfo(copyPath);
                            // The local copy is accepted only if its last write time is within 60
                            // seconds of ModDate in either direction. For example, a copy written
                            // 45 s after ModDate qualifies, while one written 90 s after does not
                            // and leaves the item to the normal download.
                            if (Math.Abs((copyInfo.LastWriteTime - restoreItem.ModDate).TotalSeconds) <= 60)
                            {
                                restoreItem.TempCacheLocation = copyPath;
                                // The item is restored from the hybrid copy, and DeleteAfterCopy
                                // is set false so that copy is not flagged for deletion.
                                restoreItem.DeleteAfterCopy = false;

                                if (restoreItem.IsBlockFile || restoreItem.IsBlockSource)
                                {
                                    // Block items need their own delta folder: the download cache
                                    // folder, then DeltaCache, then the restore ID, with
                                    // PathHelper.AddBS applied between the parts.
                                    restoreItem.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                                    restoreItem.TempDeltaRepository = PathHelper.AddBS(restoreItem.TempDeltaRepository);
                                    restoreItem.TempDeltaRepository += "DeltaCache";
                                    restoreItem.TempDeltaRepository = PathHelper.AddBS(restoreItem.TempDeltaRepository);
                                    restoreItem.TempDeltaRepository += restoreId.ToString();
                                    // The matching delta-list entry must carry the same paths. A
                                    // block source's entry is keyed by its own restore ID, while a
                                    // block file's entry is keyed by the hash of its FilePath.
                                    if (restoreItem.IsBlockSource)
                                    {
                                        var deltaItem = _restoreWorker.GetItemFromDeltaListByID(restoreId);
                                        if (deltaItem != null)
                                        {
                                            deltaItem.BlockSourceItem.TempDeltaRepository = restoreItem.TempDeltaRepository;
                                            deltaItem.BlockSourceItem.TempCacheLocation = restoreItem.TempCacheLocation;
                                            _restoreWorker.AddOrUpdateItemInDeltaList(restoreId, deltaItem, true);
                                        }
                                    }
                                    else
                                    {
                                        // Delta-list key for a block file: the hash of its
                                        // FilePath, computed by HashGenerator.
                                        ulong originalLength = HashGenerator.sComputeHashForString(restoreItem.FilePath);
                                        var deltaItem = _restoreWorker.GetItemFromDeltaListByID(originalLength);
                                        if (deltaItem != null)
                                        {
                                            deltaItem.BLockItem.TempDeltaRepository = restoreItem.TempDeltaRepository;
                                            deltaItem.BLockItem.TempCacheLocation = restoreItem.TempCacheLocation;
                                            _restoreWorker.AddOrUpdateItemInDeltaList(originalLength, deltaItem, true);
                                        }
                                    }
                                }

                                if (!_restoreWorker.IsItemRestoreFinished(restoreId))
                                {
                                    // Reports success with the last argument true, where the other
                                    // DownloadComplete calls here pass false; the ID is then
                                    // queued for abort because no cold-storage download is needed.
                                    DownloadComplete(DalvoniaErrorCodes.WE_STATUS_SUCCESS, restoreId, RestoreErrors.None, true);
                                }
                                AddCSFileToAbortList(restoreId);
                            }
                        }
                    }
                }
                #endregion

            }
            return nonRestorableList;
        }

        /// <summary>
        /// Shows a modal dialog listing items that failed verification, so it has to run on the UI
        /// thread; StartRestore calls it through Invoke. When the dialog returns a worker, that
        /// worker replaces _restoreWorker, and the files the user skipped or re-verified are
        /// completed and queued for abort. When it returns null, nothing is reported.
        /// </summary>
        private void PromptNonRestorableItems(Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableList)
        {
            var nonRestorableItemsForm = new QuavaNix.NonRestorableItemsDialog(nonRestorableList, _restoreWorker)
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = true
            };

            nonRestorableItemsForm.ShowDialog();
            var worker = nonRestorableItemsForm.GetFinishedWorker();
            if (worker != null)
            {
                _restoreWorker = worker;
                var skippedFiles = nonRestorableItemsForm.GetSkippedFiles();
                foreach (var skippedFile in skippedFiles)
                {
                    RestoreWorkers.NonRestorableItems nonRestorableItem;
                    if (nonRestorableList.TryGetValue(skippedFile, out nonRestorableItem))
                    {
                        if (nonRestorableItem != null)
                        {
                            // The skip reason follows the verification error: Unsupported becomes
                            // FileUnsupported, Access_Denied becomes AccessDenied, and any other
                            // error stays FileSkipped.
                            var skipReason = RestoreErrors.FileSkipped;
                            switch (nonRestorableItem.PreRestoreErr)
                            {
                                case RestoreWorkers.DownloadVerificationError.Download_Verify_Unsupported:
                                    skipReason = RestoreErrors.FileUnsupported;
                                    break;
                                case RestoreWorkers.DownloadVerificationError.Download_Verify_Access_Denied:
                                    skipReason = RestoreErrors.AccessDenied;
                                    break;
                            }
                            // Reported only when not already finished, but always added to the
                            // abort list so the cold-storage job drops the file.
                            if (!_restoreWorker.IsItemRestoreFinished(nonRestorableItem.ListKey))
                            {
                                DownloadComplete(DalvoniaErrorCodes.WE_STATUS_RESTORE_SKIPPED, nonRestorableItem.ListKey, skipReason, false);
                            }
                            AddCSFileToAbortList(nonRestorableItem.ListKey);
                        }
                    }
                }

                var verifiedFiles = nonRestorableItemsForm.GetVerifiedFiles();
                foreach (var verifiedFile in verifiedFiles)
                {
                    // Only re-verified files that now already exist are completed here; other
                    // results are not acted on in this method.
                    if (verifiedFile.Value == RestoreWorkers.DownloadVerificationError.Download_Verify_Already_Exist)
                    {
                        if (!_restoreWorker.IsItemRestoreFinished(verifiedFile.Key))
                        {
                            DownloadComplete(DalvoniaErrorCodes.WE_STATUS_SUCCESS, verifiedFile.Key, RestoreErrors.AlreadyExist, false);
                        }
                        AddCSFileToAbortList(verifiedFile.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the cold-storage waiting text; when called from another thread, it re-invokes
        /// itself on the UI thread and returns.
        /// </summary>
        private void SetCSIdleState()
        {
            if (InvokeRequired)
            {
                var setCSIdleState = new SetCSIdleDelegate(SetCSIdleState);
                Invoke(setCSIdleState, null);
                return;
            }
            lblFileNameStatus.Text = string.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT"));
        }

        /// <summary>
        /// Cancels the current cold-storage job through the AbortCSJob dialog, which is kept
        /// invisible when bHide is true. It then deletes the local job directory and marks the job
        /// as aborted. Runs on the UI thread, re-invoking itself when called from other threads.
        /// </summary>
        private void AbortColdStorageJob(bool bHide = false)
        {
            if (InvokeRequired)
            {
                Invoke(new AbortCSJobDelegate(AbortColdStorageJob), new object[] { bHide });
                return;
            }
            if (!string.IsNullOrEmpty(_restoreWorker.sColdStorageJobID))
            {
                var abortJob = new AbortCSJob();
                if (bHide)
                    abortJob.Visible = false;
                abortJob.SetWorker(_restoreWorker);
                abortJob.StartPosition = FormStartPosition.CenterScreen;
                abortJob.IsHidden = bHide;
                abortJob.ShowDialog();
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Cannot Abort CSJob, the job ID does not exist");
            }

            // The local job directory is emptied and removed in at most 5 attempts; each failure
            // is logged and retried immediately, with no delay.
            var settings = Settings.GetInstance();
            if (Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                int triesCount = 0;
                bool bSuccess = false;
                do
                {
                    try
                    {
                        PathHelper.EmptyDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(settings._DalvoniaPaths.CSRestoreJobPath);
                        bSuccess = true;
                        try
                        {
                            // The registry run command is written with true only after the
                            // directory is gone. A failure there is ignored and does not cause
                            // another attempt.
                            Policy.WriteRestoreRunCommandInRegistry(true);
                        }
                        catch (Exception)
                        {

                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                        triesCount++;
                    }
                } while (triesCount < 5 && !bSuccess);
            }

            // Set even when no dialog was shown or the directory could not be deleted.
            _bIsCSJobAlreadyAborted = true;
        }

        /// <summary>
        /// Runs the restore on the thread started by StartPopulation and waits for it to finish or
        /// be aborted. It then calls FinalizeRestore on the UI thread unless the form is closing.
        /// An empty restore list skips straight to that last step.
        /// </summary>
        [STAThread]
        private void StartRestore()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("");


            if (_ThisForm._restoreWorker.GetRestoreListSize() > 0)
            {
                // Created unsignaled before the report thread starts, so that thread's
                // completed-report phase waits until it is set.
                _sendCompleteResponse = new ManualResetEvent(false);
                _statusReportThread = new Thread(ReportStatusThread);
                _statusReportThread.Start();
                if (_BrowserCache != null)
                {
                    _BrowserCache.Clear();
                }
                if (VisitedDirs != null)
                {
                    VisitedDirs.Clear();
                }
                // Counts down the items that still need their own restore: restore list size minus
                // delta-list entries minus items already finished. For example, 10 listed, 2 delta
                // entries and 3 finished give 7.
                _ThisForm._restoreFinishEvent = new GCountdownEvent(_ThisForm._restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize() - _restoreWorker.GetFinishedItemsCount());

                // Plain restores hand everything to DownloadFeeder; cold-storage restores first
                // create or resume the job and filter the list.
                if (!_ThisForm._restoreWorker.bIsColdStorageRestore)
                {
                    _ThisForm._downloadFeederThread = new Thread(DownloadFeeder);
                    _ThisForm._downloadFeederThread.Start();
                }
                else
                {
                    // A new cold-storage job, as opposed to a resumed one, shows the waiting text
                    // and writes the job XML. Outside server mode it also writes the registry run
                    // command with false, and failures there are ignored.
                    if (!ContinueOldCSRestore)
                    {
                        SetCSIdleState();
                    }

                    if (!ContinueOldCSRestore)
                    {
                        _restoreWorker.CreateCSRestoreJobXml();
                        if (!_settingsObj.IsServerMode())
                        {
                            try
                            {
                                Policy.WriteRestoreRunCommandInRegistry(false);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    
                    // Verification goes through every item; the prompt for failures runs through
                    // Invoke because it shows a modal dialog.
                    var nonRestorableList = GetNonRestorableItems();
                    if (nonRestorableList.Count > 0)
                        Invoke(new Action<Dictionary<ulong, RestoreWorkers.NonRestorableItems>>(PromptNonRestorableItems), nonRestorableList);
                    nonRestorableList.Clear();
                    if (!IsAbort())
                    {
                        // Pending transactions are committed, with argument true, before
                        // PendingCSReadyIDs is read.
                        _restoreWorker.ForceCommitAllPendingTransactions(true);
                        if (_restoreWorker.PendingCSReadyIDs.Count > 0)
                        {
                            _ThisForm._downloadFeederThread = new Thread(() => ColdStorageDownloadFeeder(_restoreWorker.PendingCSReadyIDs));
                            _ThisForm._downloadFeederThread.Start();
                        }
                        else
                        {
                            // With nothing ready to download and the countdown already at zero, no
                            // item is left, so the job is aborted and its data cleared. Otherwise
                            // CheckListThread is started.
                            if (_restoreFinishEvent.GetRemainCount() == 0)
                            {
                                AbortColdStorageJob();
                                ClearCSData();
                            }
                            else
                            {
                                _ThisForm._csListCheckThread = new Thread(CheckListThread);
                                _ThisForm._csListCheckThread.Start();
                            }
                           
                        }
                    }
                }


                // Forces a refresh of the downloaded-progress display on the UI thread; Invoke
                // waits until ComputeProgress returns.
                var p = new ProgressInfo
                {
                    type = ProgressInfo.ProgressType.PROGRESS_DOWNLOADED,
                    bForceRefresh = true
                };
                object[] parameters = { p };
                Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { parameters });



                // In cold-storage mode only _abortEvent is waited on, so this thread stays blocked
                // until that event is set, which is logged as aborted or done. There is no wait at
                // all when the countdown is already zero.
                if (_restoreWorker.bIsColdStorageRestore)
                {
                    if (_restoreFinishEvent.GetRemainCount() != 0)
                    {
                        int finishedHandle = WaitHandle.WaitAny(new WaitHandle[] { _abortEvent });

                        switch (finishedHandle)
                        {
                            case 0:
                                StopColdStorageListTimer();
                                _restoreWorker.ForceCommitAllPendingTransactions(false);
                                CoreStaticMembers.ologger.LogToFile("Restore Aborted/Done");
                                break;
                        }
                    }

                }
                else
                {
                    // Index 0 is the countdown handle reaching zero and index 1 is the abort
                    // event; WaitAny returns the lower index when both are set.
                    int finishedHandle = WaitHandle.WaitAny(new WaitHandle[] { _restoreFinishEvent.GetHandle(), _abortEvent });

                    switch (finishedHandle)
                    {
                        case 0:
                            CoreStaticMembers.ologger.LogToFile("Restore Finished");
                            break;
                        case 1:
                            CoreStaticMembers.ologger.LogToFile("Restore Aborted");
                            break;
                    }
                }

            }
            // FinalizeRestore runs on the UI thread through Invoke, which blocks this thread until
            // it returns; the call is skipped while the form is closing.
            if (!_bFormClosing)
            {
                var finish = new FinishDelegate(FinalizeRestore);
                Invoke(finish, null);
            }
        }

        /// <summary>
        /// True when no countdown exists yet or its handle is already signaled; the zero timeout
        /// makes this a non-blocking check.
        /// </summary>
        private bool IsRestoreDone()
        {
            return _restoreFinishEvent == null || _restoreFinishEvent.GetHandle().WaitOne(0);
        }

        /// <summary>
        /// Queues a cold-storage file ID for the next abort request. The lock is needed because IDs
        /// are added from worker threads while the timer callback copies and clears the list.
        /// </summary>
        private void AddCSFileToAbortList(ulong fileid)
        {
            lock (_abortFileLock)
            {
                _abortList.Add(fileid);
            }
        }

        /// <summary>
        /// Bulk form of AddCSFileToAbortList, under the same lock.
        /// </summary>
        private void AddCSFilesToAbortList(List<ulong> fileIds)
        {
            lock (_abortFileLock)
            {
                _abortList.AddRange(fileIds);
            }
        }

        /// <summary>
        /// Creates the abort timer on first use and subscribes its handler only then, so repeated
        /// calls never attach CSAbortFilesElapsed twice; every call starts the timer.
        /// </summary>
        private void CheckStartCSAbortFilesTimer()
        {
            if (_abortFilesTimer == null)
            {
                _abortFilesTimer = new System.Timers.Timer() {Interval = 5*60*1000}; //every 5 min
                _abortFilesTimer.Elapsed += CSAbortFilesElapsed;
            }
            _abortFilesTimer.Start();
        }

        /// <summary>
        /// Timer callback. With nothing queued, the timer keeps running. Otherwise it stops the
        /// timer, copies and clears the list under the lock, and sends the request on a new thread
        /// so the lock is not held during the online call.
        /// </summary>
        private void CSAbortFilesElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_abortFileLock)
            {
                if (_abortList.Count <= 0)
                {
                    return;
                }
                StopAbortFilesTimer();
                var files = new List<ulong>(_abortList);
                _abortList.Clear();
                var runThread = new Thread(()=>CSAbortFiles(files));
                runThread.Start();
            }
        }

        /// <summary>
        /// Sends one abort request for the given IDs. On failure they are appended back to the
        /// abort list and the timer is restarted, so they are retried with any newer IDs about 5
        /// minutes later. After a successful request the timer is not restarted here; it runs again
        /// only on a later CheckStartCSAbortFilesTimer call.
        /// </summary>
        private void CSAbortFiles(List<ulong> files)
        {
            if (files.Count <= 0)
            {
                CheckStartCSAbortFilesTimer();
                return;
            }
            CoreStaticMembers.ologger.LogToFile("Aborting Files");
            CoreStaticMembers.ologger.LogToFile("Files to abort count: " + files.Count);
            var abortHandler = new AbortCSFilesHandler();
            abortHandler.SetWorker(_restoreWorker);
            abortHandler.SetSettings(_settingsObj);
            abortHandler.SetFiles(files);
            abortHandler.vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo());
            if (abortHandler.GetAbortResult() != AbortCSFilesHandler.AbortFilesResult.AbortSucess)
            {
                lock (_abortFileLock)
                {
                    CoreStaticMembers.ologger.LogError("Abort files failed");
                    CoreStaticMembers.ologger.LogError("Adding failed abort files to abort list");
                    CoreStaticMembers.ologger.LogError("Abort list old count: " + _abortList.Count);
                    _abortList.AddRange(files);
                    CoreStaticMembers.ologger.LogError("Abort list new count: " + _abortList.Count);
                }
                CheckStartCSAbortFilesTimer();
            }
        }

        private void StopAbortFilesTimer()
        {
            if (_abortFilesTimer != null)
            {
                _abortFilesTimer.Stop();
            }
        }


        /// <summary>
        /// Puts the progress labels into their calculating state before population; the status text
        /// depends on whether this is a cold-storage restore.
        /// </summary>
        private void SetCalculatingState()
        {
            if (InvokeRequired)
            {
                var setCSCalculatingState = new SetCSCalculatingDelegate(SetCalculatingState);
                Invoke(setCSCalculatingState, null);
                return;
            }
            lblFileNameStatus.Text = GHelper.GetResourceString(_restoreWorker.bIsColdStorageRestore ? "IDS_RESTORE_CS_WAIT" : "RESTORE_STATUS_READYING");
            lblRestoredFilesCount.Text = GHelper.GetResourceString("IDS_CALCULATING2");
            lblRestoreSize.Text = GHelper.GetResourceString("IDS_CALCULATING2");
            lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            lblFailedCount.Text = GHelper.GetResourceString("IDS_CALCULATING2");
        }

        /// <summary>
        /// True only when the user answers Yes; any other result keeps the existing job.
        /// </summary>
        private bool IsForceCancelPreviousJobs()
        {
            QuavaNix.AbortPreviousJobsNotification notif = new QuavaNix.AbortPreviousJobsNotification();
            return (notif.ShowDialog() == DialogResult.Yes);
        }

        /// <summary>
        /// Starts the restore run. It builds the restore list through a hidden PopulateFiles form,
        /// polling every 500 ms, then sets totals and initial progress and starts StartRestore on
        /// its own thread. A failed or aborted population calls FinalizeRestore right away instead.
        /// </summary>
        private void StartPopulation(Dictionary<string, bool> filesToPopulate)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("");
            var settings = Settings.GetInstance();
            settings.LoadState();
            
                // BeginInvoke runs _restoreStarted asynchronously, so this thread does not wait
                // for it.
                if (_restoreStarted != null ) _restoreStarted.BeginInvoke(null, null);          
      

            // Cold-storage restores start the 5-minute abort-list timer before population, so IDs
            // queued during the run get sent.
            if (_restoreWorker.bIsColdStorageRestore)
            {
                CheckStartCSAbortFilesTimer();
            }
           
            SetCalculatingState();

            var populateForm = new PopulateFiles(_ThisForm._restoreWorker, ContinueOldCSRestore)
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                Visible = false
            };
            populateForm.SetFilesToPopulate(filesToPopulate);
            populateForm.SetUserInfo(_ThisForm._UserInfo);
            // Show followed by Hide creates the form's window without leaving it on screen.
            populateForm.Show();
            populateForm.Hide();
            populateForm.StartPopulating();
            bool bIsForce = false;
            while (populateForm.IsRunning())
            {
                if (IsAbort())
                {
                    populateForm.AbortJob();
                    break;
                }

                // If the failure is an existing cold-storage job, the user is asked: Yes restarts
                // population with force and an empty job ID, No aborts. Any other failure restarts
                // with the current force flag, which stays true once set.
                if (populateForm.Failed)
                {
                    if (populateForm.FailReason == DalvoniaErrorCodes.WE_STATUS_COLD_STORAGE_CSJOB_ALREADY_EXIST)
                    {
                        if (IsForceCancelPreviousJobs())
                        {
                            bIsForce = true;
                            _restoreWorker.sColdStorageJobID = "";
                        }
                        else
                        {
                            populateForm.AbortJob();
                            break;
                        }
                    }
                    populateForm.StartPopulating(bIsForce);
                    populateForm.Failed = false;
                }

                Thread.Sleep(500);
            }
            PopulateFiles.ExitCode exitCode = populateForm.GetExitCode();
            // When resuming, a failed integrity check clears the old job state in interactive
            // sessions. In non-interactive sessions the app closes at once and FinalizeRestore is
            // not reached.
            if (exitCode.ExitError != PopulateFiles.PopulationError.ErrSuccess)
            {
                if (ContinueOldCSRestore)
                {
                    if (populateForm.IsFailIntegrity())
                    {
                        if (Environment.UserInteractive)
                        {
                            _restoreWorker.ClearWorker();
                            ClearCSData();
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("Failed verifying job integrity, exiting application");
                            ForceCloseUI(false, true);
                            QuavaNix.QuavaNixMain.CloseApp();
                            return;
                        }
                    }
                }
                _bPopulationAborted = true;
                CoreStaticMembers.ologger.LogToFile("Failed to populate files: " + (exitCode.ExitError));
                FinalizeRestore();
                return;
            }

            // The populated worker replaces the current one; everything below reads from it.
            _ThisForm._restoreWorker = populateForm.GetFinishedWorker();

            // FilterDeltaList runs before the counts so the totals use the filtered delta list;
            // delta entries are left out of the file count, as in StartRestore's countdown.
            _restoreWorker.FilterDeltaList();
            _totalFilesCount = (ulong)(_restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize());
            // Total progress weight: 30% of the copy size plus 70% of the download size. For
            // example, copy 100 MB and download 50 MB give 30 + 35 = 65 MB.
            _totalRestoreSize = (ulong)(float)(0.3 * _restoreWorker.nTotalCopySize + (float)0.7 * _restoreWorker.nTotalDownloadSize);

            var progress = new ProgressInfo();
            progress.type = ProgressInfo.ProgressType.PROGRESS_NONE;
            var refreshProgress = new ComputeProgressDelegate(ComputeProgress);
            object[] parameters = { progress };
            Invoke(refreshProgress, new object[] { parameters });

            // Resuming an earlier cold-storage run: progress is filled in with what already
            // finished, and failed finished items are counted.
            if (ContinueOldCSRestore)
            {
                ulong finishedDownloadSize = 0;
                ulong finishedCopySize = 0;
                ulong finishedDeltaSize = 0;
                _totalFailedCount = 0;
                var finishedKeys = _restoreWorker.GetFinishedItemsKeys();
                foreach (var finishKey in finishedKeys)
                {
                    var finishedItem = _restoreWorker.GetItemInRestoreListByID(finishKey);
                    // Ranged files count their FillSize toward download progress and other files
                    // their compressed size; copy progress always uses the flat size.
                    ulong fileSize = finishedItem.IsRangedFile ? finishedItem.FillSize : finishedItem.FileSizeCompressed;
                    
                    finishedDownloadSize += fileSize;
                    finishedCopySize += finishedItem.FileSizeFlat;
                    // Block sources add both flat sizes from their delta entry to the
                    // delta-restore progress.
                    if (finishedItem.IsBlockSource)
                    {
                        var finishedDelta = _restoreWorker.GetItemFromDeltaListByID(finishKey);
                        if (finishedDelta != null)
                        {
                            finishedDeltaSize += finishedDelta.BlockSourceItem.FileSizeFlat + finishedDelta.BLockItem.FileSizeFlat;
                        }
                    }
                    
                    var finItem = _restoreWorker.GetFinishedItemById(finishKey);
                    if (finItem != null)
                    {
                        if (!finItem.IsSuccess)
                        {
                            _totalFailedCount++;
                        }
                    }
                }

                Thread.Sleep(1000);

                // Each kind is pushed as complete, with progress equal to total and a forced
                // refresh. Downloaded progress is also pushed when only the finished-item count is
                // non-zero.
                if (finishedDownloadSize > 0 || _restoreWorker.GetFinishedItemsCount() > 0)
                {
                    progress.type = ProgressInfo.ProgressType.PROGRESS_DOWNLOADED;
                    progress.ProgressSizeBytes = finishedDownloadSize;
                    progress.TotalFileSizeBytes = finishedDownloadSize;
                    progress.bComplete = true;
                    progress.bForceRefresh = true;
                    parameters = new object[] { progress };
                    Invoke(refreshProgress, new object[] { parameters });
                }

                if (finishedCopySize > 0)
                {
                    progress.type = ProgressInfo.ProgressType.PROGRESS_COPIED;
                    progress.ProgressSizeBytes = finishedCopySize;
                    progress.TotalFileSizeBytes = finishedCopySize;
                    progress.bComplete = true;
                    progress.bForceRefresh = true;
                    parameters = new object[] { progress };
                    Invoke(refreshProgress, new object[] { parameters });
                }

                if (finishedDeltaSize > 0)
                {
                    progress.type = ProgressInfo.ProgressType.PROGRESS_DATRESTORED;
                    progress.ProgressSizeBytes = finishedDeltaSize;
                    progress.TotalFileSizeBytes = finishedDeltaSize;
                    progress.bComplete = true;
                    progress.bForceRefresh = true;
                    parameters = new object[] { progress };
                    Invoke(refreshProgress, new object[] { parameters });
                }
            }

            // StartRestore runs on its own thread, so this method returns while the restore goes
            // on.
            _startRestoreThread = new Thread(StartRestore);
            _startRestoreThread.Start();
        }

        /// <summary>
        /// Non-blocking check of _abortEvent with a zero timeout.
        /// </summary>
        private bool IsAbort()
        {
            return _abortEvent.WaitOne(0);
        }



    }
}
