/*
 * Reports download progress, handles download errors with retry, and polls for cold storage files
 * on the restore form. Download threads report progress and errors under _globalDownloadEventsLock
 * and hand them to the UI thread. Errors appear in one reused non-blocking Retry/Cancel message,
 * and showing it arms a five-minute retry timer. A timer tick or the Retry button either sets
 * _retryEvent to resume an interrupted batch or, for cold storage restores, starts a list check on
 * its own thread. That check waits for the feeder thread to end, asks the server which files are
 * ready, and then starts a new feeder, marks failures, aborts the restore, or re-arms a
 * fifteen-minute timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using Dalvonia.CommonTypes;

using DownloadFileInfo = Dalvonia.RestoreWorkers.DownloadFileInfo;

using DalvoniaErrorCodes = LanreNor.DalvoniaErrorCodes;
using RestoreErrors = LanreNor.RestoreErrors;

using SimpleErrorMessage = Dalvonia.Forms.SimpleErrorMessage;
using Timer = System.Timers.Timer;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Events Handlers

        /// <summary>
        /// Runs on a download thread for each progress report. fileID may be an offset:
        /// GetFileIdFromOffset maps it to an item ID, and a result of 0 means no mapping, so fileID
        /// itself is used. For example, if the lookup for fileID 42 returns 0, item 42 is fetched.
        /// Any exception is swallowed, so a failed report is simply dropped.
        /// </summary>
        public void DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long uploadedBuffer, ulong fileID)
        {
            try
            {
                // Shares the lock with DownloadError, so progress and error handling from download
                // threads never run at the same time.
                lock (_globalDownloadEventsLock)
                {
                    // Progress means data is flowing again, so a shown error message is hidden and
                    // the retry timer is stopped. This goes through a synchronous Invoke to the UI
                    // thread while the lock is held.
                    HideNonBlockingErrorMessage();
                    
                    ulong id = _restoreWorker.GetFileIdFromOffset(fileID);
                    if (id == 0)
                        id = fileID;
                    RestoreFileInfoItem fileInfo = _restoreWorker.GetItemInRestoreListByID(id);
                    // Items with an empty FilePath produce no progress update.
                    if (!String.IsNullOrEmpty(fileInfo.FilePath))
                    {
                        if (!_bFormClosing)
                        {
                            // The name shown comes from RestoreLocation and the total is the
                            // compressed size. fileId keeps the raw fileID, not the mapped id, and
                            // uploadedBuffer is passed as the speed.
                            ProgressInfo progressInfo = new ProgressInfo
                            {
                                type = ProgressInfo.ProgressType.Download,
                                fileId = fileID,
                                fileName = Path.GetFileName(fileInfo.RestoreLocation),
                                ProgressSizeBytes = (ulong)transferred,
                                TotalFileSizeBytes = fileInfo.FileSizeCompressed,
                                DownloadSpeed = (ulong) uploadedBuffer,
                                Count = fileCount
                            };

                            ComputeProgressDelegate del = ComputeProgress;
                            object[] p = new object[1];
                            p[0] = progressInfo;
                            // BeginInvoke only posts the call, so the download thread does not
                            // wait for the UI while holding the lock. The outer array makes p the
                            // single argument that ComputeProgress receives.
                            BeginInvoke(del, new object[] { p });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reports every hybridlist item that is not yet finished as complete with NO_ERROR. Only
        /// then does it pass downloadList to the download handler. An empty downloadList starts no
        /// download, so a call with only hybrid items ends after the first loop.
        /// </summary>
        private void DoDownload(List<DownloadFileInfo> downloadList, Dictionary<ulong, RestoreFileInfoItem> hybridlist = null)
        {
            // The empty name gives the invariant culture, so number and date formatting on this
            // thread does not depend on the user's locale.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            
            if (hybridlist != null)
            {
                foreach (var item in hybridlist)
                {
                    if (!_restoreWorker.IsItemRestoreFinished(item.Key))
                    {
                        DownloadComplete(DalvoniaErrorCodes.NO_ERROR, item.Key, RestoreErrors.NONE, true);
                    }
                }
            }
            
            if (downloadList.Count > 0)
            {
                _downloadHandler.DoDownload(_restoreWorker.GetMachineInfo(), downloadList);
            }
        }
        /// <summary>
        /// Runs on the UI thread through Invoke from DownloadError, with the error code in
        /// param[0].
        /// </summary>
        private void DownloadErrorHandler(object[] param)
        {
            // Returns early when there is no parameter, another error is already being handled,
            // the restore is aborting, or a retry is under way. This keeps a burst of failures
            // from aborting and re-showing the message repeatedly.
            try
            {
                //overlapping retry handling
                if( null == param || IsProcessingOnlineRestoreError() || IsAbort() || IsRetryingDownload() )
                {
                    return;
                }
            
                // Marks error handling as in progress, so overlapping calls hit the guard above
                // until the Reset below.
                _eventProcessingOnlineError.Set();
                if (null != _downloadHandler)
                {
                    // Stops the running download before the user is asked to retry or cancel.
                    _downloadHandler.vDownloadAbort(true);
                }

                // Connection failure is the default. If param[0] cannot be cast to a
                // DalvoniaErrorCodes value, the cast throws, the catch below is reached, and this
                // value stays.
                DalvoniaErrorCodes code = DalvoniaErrorCodes.ERR_SB_CONNECTING;
                try
                {
                    code = (DalvoniaErrorCodes)param[0];
                }
                catch (Exception)
                {
                    //jump to default downloadError
                }

                // The text, link ID and link text are all chosen from the same code, so they stay
                // consistent for any given error.
                ShowNonBlockingErrorMessage(GetRestoreErrorString(code), GetRestoreErrorLinkID(code), GetRestoreErrorLinkString(code));

               _eventProcessingOnlineError.Reset();

            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Maps an error code to the message resource. Closed and inactive accounts share the
        /// suspended text, and the three authentication codes share one message. Any code not
        /// listed falls to the general error text.
        /// </summary>
        private String GetRestoreErrorString(DalvoniaErrorCodes code)
        {
            String message;
            switch (code)
            {
                case DalvoniaErrorCodes.ERR_ONLINE_LICENSE_EXPIRED:
                    message = GHelper.GetResourceString("IDS_ERR_ACCOUNT_EXPIRED_CONTACT", true);
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_CLOSED:
                    message = GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED", true);
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_INACTIVE:
                    message = GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED", true);
                    break;
                case DalvoniaErrorCodes.AUTH_AUTHENTICATION_FAILED:
                case DalvoniaErrorCodes.AUTH_NOT_AUTHORIZED:
                case DalvoniaErrorCodes.AUTH_SESSION_EXPIRED:
                    message = GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION", true);
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_TRIAL_ARCHIVED:
                    message = GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_ARCHIVED", true);
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_TRIAL_DELETED:
                    message = GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_DELETED", true);
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_USER_CLOSED:
                    message = GHelper.GetResourceString("IDS_ERR_USER_SUSPENDED", true);
                    break;
                case DalvoniaErrorCodes.ERR_SB_CONNECTING:
                    message = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION", true);
                    break;
                default:
                    message = GHelper.GetResourceString("IDS_ERR_GENERAL", true);
                    break;
            }

            return message;
        }

        /// <summary>
        /// Gives the help link ID for a code, using the same grouping as the link text below.
        /// License expiry gets 298. The account and authentication codes get
        /// LINK_DALVONIA2_UNSPECIFIED, and the connection error and every unlisted code get 334.
        /// </summary>
        private int GetRestoreErrorLinkID(DalvoniaErrorCodes code)
        {
            LinkBuilder linkBuilder = LinkBuilder.GetInstance();

            int linkId;
            switch (code)
            {
                case DalvoniaErrorCodes.ERR_ONLINE_LICENSE_EXPIRED:
                    linkId = 298;
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_CLOSED:
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_INACTIVE:
                case DalvoniaErrorCodes.AUTH_AUTHENTICATION_FAILED:
                case DalvoniaErrorCodes.AUTH_NOT_AUTHORIZED:
                case DalvoniaErrorCodes.AUTH_SESSION_EXPIRED:
                case DalvoniaErrorCodes.ERR_ONLINE_USER_CLOSED:
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_TRIAL_ARCHIVED:
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_TRIAL_DELETED:
                    linkId = LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;
                    break;
                case DalvoniaErrorCodes.ERR_SB_CONNECTING:
                default:
                    linkId = 334;
                    break;
            }
            return linkId;
        }

        /// <summary>
        /// Gives the link caption for a code. The account and authentication codes get an empty
        /// caption. Connection and unlisted codes get the connection troubleshooting text.
        /// </summary>
        private String GetRestoreErrorLinkString(DalvoniaErrorCodes code)
        {
            String message;
            switch (code)
            {
                case DalvoniaErrorCodes.ERR_ONLINE_LICENSE_EXPIRED:
                    message = GHelper.GetResourceString("IDS_LINK_CONTACT_SUPPORT", true);
                    break;
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_CLOSED:
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_INACTIVE:
                case DalvoniaErrorCodes.AUTH_AUTHENTICATION_FAILED:
                case DalvoniaErrorCodes.AUTH_NOT_AUTHORIZED:
                case DalvoniaErrorCodes.AUTH_SESSION_EXPIRED:
                case DalvoniaErrorCodes.ERR_ONLINE_USER_CLOSED:
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_TRIAL_ARCHIVED:
                case DalvoniaErrorCodes.ERR_ONLINE_ACCOUNT_TRIAL_DELETED:
                    message = "";
                    break;
                case DalvoniaErrorCodes.ERR_SB_CONNECTING:
                default:
                    message = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION", true);
                    break;
            }
            return message;
        }


        /// <summary>
        /// Must run on the UI thread. When called from another thread, it re-invokes itself through
        /// a synchronous Invoke, and the caller waits until the message is handled. Nothing is
        /// shown once the form is closing.
        /// </summary>
        private void ShowNonBlockingErrorMessage(String message, int LinkID, String LinkText)
        {
            if (InvokeRequired)
            {
                _nonBlockDel = ShowNonBlockingErrorMessage;
                Invoke(_nonBlockDel, new object[] { message, LinkID, LinkText });
                return;
            }

            if (_bFormClosing)
            {
                return;
            }

            // Three cases follow: create a new message window, leave an identical visible one
            // alone, or update the text of an existing one.
            bool showFlag = true;

            // - Show SimpleMsg when NOT showing and NOT Disposed/Disposing
            // - Hide SimpleMsg when showing and
            // -    - download completed
            // -    - ABORT
            // -    - download aborted
            if (_simpleMsg == null || _simpleMsg.IsDisposed || _simpleMsg.Disposing)
            {
                // A new window is built only when there is none or the old one is disposed or
                // disposing. Retry and Cancel handlers are attached here once per instance, so
                // reusing the window never doubles the subscriptions.
                _simpleMsg = new SimpleErrorMessage(SimpleErrorMessage.SimpleError.UserSpecifiedError, message,
                                SimpleErrorMessage.BlockMode.NonBlock, SimpleErrorMessage.MessageButtons.ButtonsRetryCancel);

                _simpleMsg.RetryEvent += RetryDownload;
                _simpleMsg.CancelEvent += AbortRestore;

                _simpleMsg.StartPosition = FormStartPosition.CenterScreen;
                _simpleMsg.ShowInTaskbar = true;
                _simpleMsg.ShowIcon = true;

                _simpleMsg.SetData(message, LinkID, LinkText);
            }
            else if (_simpleMsg.Visible && string.Compare(message, _simpleMsg.GetLastData(), true) == 0)
            {
                showFlag = false;
            }
            else
            {
                // The window exists but is hidden or shows other text, so its contents are
                // replaced and it is shown again below.
                _simpleMsg.SetData(message, LinkID, LinkText);
            }

            // Show only if has changes (errorcode or text)
            if (showFlag)
            {
                _simpleMsg.Show();
                // Brings the message to the front through the Win32 call, since it is a separate
                // non-blocking window.
                GMessageBox.Win32.SetForegroundWindow(_simpleMsg.Handle);
            }

            // Runs even when the message was not re-shown. CheckStartRetryTimer ignores a running
            // timer, so the five minutes count from the first error, not the latest one.
            CheckStartRetryTimer();
        }


        /// <summary>
        /// Callers on other threads wait on a synchronous Invoke. The delegate is created once and
        /// kept in _nonBlockHideDel.
        /// </summary>
        private void HideNonBlockingErrorMessage()
        {
            // Avoid cross-thread errors on Window Control
            if (InvokeRequired)
            {
                if (_nonBlockHideDel == null)
                {
                    _nonBlockHideDel = HideNonBlockingErrorMessage;
                }
                Invoke(_nonBlockHideDel, null);
                return;
            }

            if (_simpleMsg != null)
            {
                _simpleMsg.Hide();
            }

            // Hiding the message always stops the retry timer too, so no automatic retry fires
            // after the error has cleared.
            StopRetryTimer();
        }

        /// <summary>
        /// The Retry button hides the message, which also stops the timer, and then immediately
        /// runs the same path as a timer tick.
        /// </summary>
        private void RetryDownload()
        {
            HideNonBlockingErrorMessage();
            RetryTimerElapsed(null, null);
        }
        /// <summary>
        /// The Cancel button goes through the normal abort click handler. The message is hidden
        /// only if IsAbort reports true afterwards, so it stays up if the abort did not take
        /// effect.
        /// </summary>
        private void AbortRestore()
        {
            BtnAbortRestoreClick(null, null);

            // MESSAGE IS ONLY HIDDEN WHEN RESTORE IS ABORTED
            if (IsAbort())
            {
                HideNonBlockingErrorMessage();
            }
        }

        #region RetryLogic

        /// <summary>
        /// Creates the timer once and subscribes Elapsed once, then enables it. A
        /// System.Timers.Timer raises Elapsed on a thread pool thread, not on the UI thread.
        /// </summary>
        private void CheckStartRetryTimer()
        {
            if (IsRetryTimerRunning())
            {
                CoreStaticMembers.ologger.LogToFile("Retry timer running, will not start a new instance");
                return;
            }

            if (_retryTimer == null)
            {
                // 300000 ms is 5 minutes.
                _retryTimer = new Timer(300000);//5 minutes
                _retryTimer.Elapsed += RetryTimerElapsed;
            }

            _retryTimer.Enabled = true;
            _retryTimer.Start();

            CoreStaticMembers.ologger.LogToFile("Retry timer started");
        }

        /// <summary>
        /// Stops the retry timer only if it is enabled, and logs that it did so.
        /// </summary>
        private void StopRetryTimer()
        {
            if (IsRetryTimerRunning())
            {
                CoreStaticMembers.ologger.LogToFile("Stopping retry timer");

                _retryTimer.Enabled = false;
                _retryTimer.Stop();
            }
        }

        /// <summary>
        /// Called from the timer on a thread pool thread, or directly from RetryDownload. Does
        /// nothing while a retry is already signaled or the restore is aborting, and leaves the
        /// timer state as it is in that case.
        /// </summary>
        private void RetryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            CoreStaticMembers.ologger.LogToFile("Retry timer signaled");

            if (IsRetryingDownload() || IsAbort())
            {
                CoreStaticMembers.ologger.LogToFile("In retry session or aborting restore... Do nothing");
                return;
            }
            // Stopped before acting, so the repeating timer does not fire again during this retry.
            // It is armed again only when a new error message is shown.
            StopRetryTimer();

            // Retry interrupted download
            if ((_retryEvent != null) && (_downloadBatchEvent != null) && (
                _downloadBatchEvent.GetRemainCount() > 0) && (_downloadFeederThread != null) && (_downloadFeederThread.IsAlive))
            {
                // Resumes a batch only if the batch still has items left and its feeder thread is
                // alive. Setting _retryEvent also makes IsRetryingDownload return true, which
                // blocks new error handling and further ticks.
                _retryEvent.Set();
            }
            // Check if any CS file is completed
            else if (_restoreWorker.bIsColdStorageRestore)
            {
                // Otherwise, for cold storage restores, stops the periodic list timer and runs the
                // list check now. If neither condition holds, the tick does nothing more.
                StopColdStorageListTimer();
                ColdStorageCheckListElapsed(null, null);
            }
        }

        private bool IsRetryTimerRunning()
        {
            return ((_retryTimer != null) && (_retryTimer.Enabled));
        }

        private bool IsProcessingOnlineRestoreError()
        {
            // WaitOne with a zero timeout tests the event without blocking.
            return this._eventProcessingOnlineError.WaitOne(0);
        }

        private bool IsRetryingDownload()
        {
            // No retry event means no retry can be in progress.
            if (_retryEvent == null)
            {
                return false;
            }
            return _retryEvent.WaitOne(0);
        }

        #endregion

        /// <summary>
        /// Called from download code. Invoke runs DownloadErrorHandler on the UI thread and waits
        /// for it while the download-events lock is held. Any exception, for example once the
        /// window handle is gone, is swallowed.
        /// </summary>
        private void DownloadError(DalvoniaErrorCodes code)
        {
            try
            {
                lock (_globalDownloadEventsLock)
                {
                    if (!_bFormClosing)
                    {
                        object[] param = new object[1];
                        param[0] = code;
                        DownloadErrorHandlerDelegate del = DownloadErrorHandler;

                        Invoke(del, new object[] { param });
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Cold Storage
        
        /// <summary>
        /// Arms the periodic cold storage check unless it is already enabled. The timer is created
        /// and its Elapsed subscribed only once.
        /// </summary>
        private void CheckStartColdStorageListTimer()
        {
            if (IsColdStorageListTimerRunning())
                return;

            CoreStaticMembers.ologger.LogToFile("Starting List Timer");
            if (_coldStorageListCheckTimer == null)
            {
                // 15 * 1000 * 60 ms is 900000 ms, which is 15 minutes.
                _coldStorageListCheckTimer = new Timer(15 * 1000 * 60);//15 minutes
                _coldStorageListCheckTimer.Elapsed += ColdStorageCheckListElapsed;
            }

            _coldStorageListCheckTimer.Enabled = true;
            _coldStorageListCheckTimer.Start();
        }

        /// <summary>
        /// Disables and stops the cold storage timer if it exists.
        /// </summary>
        private void StopColdStorageListTimer()
        {
            if (_coldStorageListCheckTimer != null)
            {
                _coldStorageListCheckTimer.Enabled = false;
                _coldStorageListCheckTimer.Stop();
            }
        }

        private bool IsColdStorageListTimerRunning()
        {
            return ((_coldStorageListCheckTimer != null) && (_coldStorageListCheckTimer.Enabled));
        }

        /// <summary>
        /// Body of the cold storage check thread. The order matters here. The timer is stopped so
        /// it cannot start a second check. Pending transactions are committed. The thread then
        /// polls every 500 ms until the current feeder thread has ended, and only then sends the
        /// request under _feederLock.
        /// </summary>
        private void CheckListThread()
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");

            // Stops the cold storage list timer before any other work.
            StopColdStorageListTimer();

            //force commit all pending transactions. in rare cases when the download's done faster than the commit process.
            _restoreWorker.ForceCommitAllPendingTransactions(true);

            while (_downloadFeederThread != null && _downloadFeederThread.IsAlive)
            {
                Thread.Sleep(500);
            }

            lock (_feederLock)
            {
                SendColdStorageListCheckRequest();
            }
        }

        /// <summary>
        /// Each timer tick or direct call starts a new check thread and overwrites
        /// _csListCheckThread with it.
        /// </summary>
        private void ColdStorageCheckListElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            _ThisForm._csListCheckThread = new Thread(CheckListThread);
            _ThisForm._csListCheckThread.Start();
        }

        /// <summary>
        /// Performs one list request per call and acts on its result. It loads online settings from
        /// the machine's account and GUID, posts a progress update, builds a list handler with the
        /// settings, worker and saved IDs, and sends the request. The results are read right after
        /// the send returns.
        /// </summary>
        private void SendColdStorageListCheckRequest()
        {
            {
                CoreStaticMembers.ologger.LogToFile("Checking if any cold storage job has completed");

                Settings settingsObj = Settings.GetInstance();
                settingsObj.LoadOnlineSettings(
                    _restoreWorker.GetMachineInfo().AccountEmail,
                    _restoreWorker.GetMachineInfo().AccountPassWord,
                    _restoreWorker.GetMachineInfo().MachineGUID, "", "", "");

                _csListCompHandler = new ColdStorageListCompleteHandler();
                
                _csListCompHandler = null;

                // Progress update with all sizes zero and fileId 0, posted to the UI with
                // BeginInvoke before the request.
                ProgressInfo progressInfo = new ProgressInfo
                {
                    type = ProgressInfo.ProgressType.Download,
                    fileId = 0,
                    fileName = string.Empty,
                    ProgressSizeBytes = 0,
                    TotalFileSizeBytes = 0
                };

                ComputeProgressDelegate del = ComputeProgress;
                object[] p = new object[1];
                p[0] = progressInfo;
                BeginInvoke(del, new object[] { p });

                List<ulong> successKeys = new List<ulong>();
                List<ulong> failedKeys = new List<ulong>();
                ulong nUnknownFailsCount = 0;
                DalvoniaErrorCodes lastErrorResp = DalvoniaErrorCodes.NO_ERROR;
                
                List<ulong> successKeysTemp = new List<ulong>();
                List<ulong> failedKeysTemp = new List<ulong>();
                List<int> lastCSIDsTemp = new List<int>();
                
                ulong FailedCountTemp = 0;
                bool IsThereMore = true;
                
                successKeysTemp.Clear();
                failedKeysTemp.Clear();
                
                FailedCountTemp = 0;
                _csListCompHandler = new ColdStorageListCompleteHandler();
                _csListCompHandler.SetSettings(settingsObj);
                _csListCompHandler.SetWorker(_restoreWorker);

                // Sends the IDs saved from the last successful response. On success they are
                // replaced by GetLastCSIDs. On error they are kept, so the next check sends the
                // same ones.
                _csListCompHandler.SetLastReceivedIDs(_lastNonConfirmedIDs);

                ((OnlineHandlerBase)_csListCompHandler).vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo());
                lastErrorResp = _csListCompHandler.GetLastError();
                successKeysTemp = _csListCompHandler.GetSuccessKeys();
                failedKeysTemp = _csListCompHandler.GetFailedKeys();
                FailedCountTemp = _csListCompHandler.GetFailedCount();
                lastCSIDsTemp = _csListCompHandler.GetLastCSIDs();
                IsThereMore = _csListCompHandler.IsThereMore();
                if (lastErrorResp == DalvoniaErrorCodes.NO_ERROR)
                {
                    successKeys.AddRange(successKeysTemp);
                    failedKeys.AddRange(failedKeysTemp);
                    nUnknownFailsCount += FailedCountTemp;

                    // clear the last non-cold-storage ids
                    _lastNonConfirmedIDs.Clear();
                    _lastNonConfirmedIDs.AddRange(lastCSIDsTemp);
                }
                
                // Stops here on abort. A successful response has already updated
                // _lastNonConfirmedIDs by this point.
                if (IsAbort())
                {
                    return;
                }

                if (lastErrorResp == DalvoniaErrorCodes.NO_ERROR)
                {
                    // A successful response means the connection works, so any error message is
                    // hidden and the retry timer is stopped.
                    HideNonBlockingErrorMessage();
                    // Any more and the cold copy completed.
                    if (failedKeys.Count > 0 || nUnknownFailsCount > 0)
                    {
                        // Failures are recorded before any download starts.
                        UpdateCSFailedFiles(failedKeys, nUnknownFailsCount);
                    }

                    if (successKeys.Count > 0)
                    {
                        StopColdStorageListTimer();
                        // Starts a feeder thread for the files now ready. The current thread then
                        // polls every 500 ms until that thread has left the Unstarted state.
                        _ThisForm._downloadFeederThread = new Thread(() => ColdStorageDownloadFeeder(successKeys));
                        _ThisForm._downloadFeederThread.Start();
                        while ((_ThisForm._downloadFeederThread.ThreadState & ThreadState.Unstarted) != 0) Thread.Sleep(500);
                    }
                    else if (IsThereMore == false)//the server read all files and there's nothing to download
                    {
                        // No files are ready and the server reports none left. The thread waits
                        // until the worker has finished processing, then sets the abort event and
                        // aborts the worker to end the restore.
                        while (_restoreWorker.IsProcessingFiles())
                            Thread.Sleep(500);

                        CoreStaticMembers.ologger.LogToFile("No more files to restore, server is done and no pending copy files found.... Aborting Restore!!!");
                        if (_abortEvent != null) _abortEvent.Set();
                        if (null != _restoreWorker)
                        {
                            _restoreWorker.AbortWorker();
                        }
                    }
                    else
                    {
                        // Nothing is ready yet but more may come, so the check runs again in 15
                        // minutes.
                        CheckStartColdStorageListTimer();
                    }
                }
                else
                {
                    // On a failed request, logs the error and shows the message, which also arms
                    // the retry timer. It also re-arms the 15-minute list timer. A retry tick that
                    // fires first stops the list timer and runs the check at once.
                    CoreStaticMembers.ologger.LogError("Failed to list completed Cold Storage files. Possible connection error");
                    CoreStaticMembers.ologger.LogError("Error listing CS files: " + lastErrorResp);

                    ShowNonBlockingErrorMessage(GetRestoreErrorString(lastErrorResp),
                        GetRestoreErrorLinkID(lastErrorResp), GetRestoreErrorLinkString(lastErrorResp));
                    CheckStartColdStorageListTimer();
                }
            }
        }

        /// <summary>
        /// Each failed key is mapped to an item ID the same way as in DownloadProgress and marked
        /// as unsuccessful. If the item is not finished, it is reported complete with FILE_MISSING.
        /// It is then added to the abort list.
        /// </summary>
        private void UpdateCSFailedFiles(IEnumerable<ulong> failedKeys, ulong nUnknownFailsCount)
        {
            //mark as failed and don't retry for the next session as long as one full restore session exists
            foreach (ulong key in failedKeys)
            {
                ulong id = _restoreWorker.GetFileIdFromOffset(key);
                if (id == 0)
                    id = key;
                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(id);
                item.IsRestoreSuccess = false;
                _restoreWorker.AddOrUpdateItemInRestoreList(id, item, true);
                if (!_restoreWorker.IsItemRestoreFinished(id))
                {
                    DownloadComplete(DalvoniaErrorCodes.ERR_ONLINE_FILE_MISSING, id, RestoreErrors.FILE_MISSING, false);
                }
                AddCSFileToAbortList(id);
            }
            // Unknown failures add 1 to _totalFailedCount whatever their number, but signal
            // _restoreFinishEvent once each. For example, 3 unknown failures add 1 to the total
            // and give 3 signals.
            if (nUnknownFailsCount > 0)
            {
                CoreStaticMembers.ologger.LogError("Unknown failed files detected");
                lock (FailedCountLock)
                {
                    _totalFailedCount += 1;
                }

                for (ulong i = 0; i < nUnknownFailsCount; i++)
                {
                    _restoreFinishEvent.Signal();
                }
            }
        }

        /// <summary>
        /// Resets the consecutive list retry counter to 0.
        /// </summary>
        private void CSListComplete(DalvoniaErrorCodes code, List<ulong> successKeys, List<ulong> failedKeys, ulong nUnknownFailsCount, bool IsThereMore)
        {
            _nConsecutiveListRetries = 0;
        }

        private void CSListError(DalvoniaErrorCodes code)
        {
        }
        #endregion

    }
}
