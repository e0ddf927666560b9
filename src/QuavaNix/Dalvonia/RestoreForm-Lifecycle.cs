/*
 * Splits restore-wizard state into nested helper types (static locks, page enum, list sorter,
 * progress snapshot) and the handlers that end a restore run. BtnShowLogClick turns the worker's
 * restore list into an HTML report and opens it. FinalizeRestore runs on the UI thread and fills
 * the finish-page labels and a final RestoreProgress from the shared counters. Then it either
 * exits the app (non-interactive), offers a retry (restore-and-continue with failures), or clears
 * data and shows PageFinish. The close and abort paths all stop the worker and download handler,
 * and cold-storage runs also discard or commit their job data; _bFormClosing is set before
 * QuavaNixMain.CloseApp is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using QuavaNix;
using DalvoniaListViewLib;
using QuavaNix;
using LanreNor;
using QuavaNix.Restore;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Vars

        #region Delegates

        public delegate void RestoreStartedDelegate();

        public delegate void RestoreCompletedDelegate();

        #endregion

        private static readonly object LockProgress = new object();

        private static readonly object SpeedLock = new object();
        /// <summary>
        /// FailedCountLock and FinishedCountLock guard _totalFailedCount and _totalItemsFinished
        /// when ClearData resets them; being static, every lock here is shared by all RestoreForm
        /// instances.
        /// </summary>
        private static readonly object FailedCountLock = new object();
        private static readonly object FinishedCountLock = new object();
        private static readonly object DownloadFinishLock = new object();

        private delegate void ListFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        private delegate void LisMachinesErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        #region Restore form life cycle vars

        /// <summary>
        /// Wizard pages in display order; IsRunning and OnFormClose treat PageProgress as a restore
        /// in progress, FinalizeRestore moves to PageFinish, or back to PageBrowse on a retry.
        /// </summary>
        public enum Pages
        {
            PageAuth,
            PageBrowse,
            PageOption,
            PageProgress,
            PageFinish
        };

        #endregion

        #region Nested type: CacheItems

        private class CacheItems
        {
            public String FolderPath;
            public ArrayList files;
        }

        #endregion

        #region Nested type: ListViewItemComparer

        /// <summary>
        /// Sorts list rows in three tiers: special items, then folders, then the chosen column's
        /// value; Descending reverses every tier, and any other SortOrder makes all rows compare
        /// equal.
        /// </summary>
        private class ListViewItemComparer : IComparer
        {
            private int col;
            private readonly CaseInsensitiveComparer ObjectCompare = new CaseInsensitiveComparer();
            private SortOrder order;

            public ListViewItemComparer()
            {
                col = 0;
                order = SortOrder.Ascending;
            }

            public ListViewItemComparer(int column, SortOrder order)
            {
                col = column;
                this.order = order;
            }

            #region IComparer Members

            /// <summary>
            /// Both arguments are cast to MyListViewItem, so any other row type throws
            /// InvalidCastException.
            /// </summary>
            public int Compare(Object x, Object y)
            {
                int compareResult = 0;
                var itemX = (MyListViewItem)x;
                var itemY = (MyListViewItem)y;

                // A special row goes before a non-special one when ascending and after it when
                // descending; two special rows fall through to the folder and column checks.
                if (itemX.IsSpecial != itemY.IsSpecial)
                {
                    if (itemX.IsSpecial)
                    {
                        if (order == SortOrder.Ascending)
                            return -1;
                        else if (order == SortOrder.Descending)
                            return 1;
                        else
                            return 0;
                    }
                    else if (itemY.IsSpecial)
                    {
                        if (order == SortOrder.Ascending)
                            return 1;
                        else if (order == SortOrder.Descending)
                            return -1;
                        else
                            return 0;
                    }
                    else
                        return 0;
                }

                // Folder rows are placed like special rows, but only among rows with the same
                // special flag.
                if (itemX.IsFolder != itemY.IsFolder)
                {
                    if (itemX.IsFolder)
                    {
                        if (order == SortOrder.Ascending)
                            return -1;
                        else if (order == SortOrder.Descending)
                            return 1;
                        else
                            return 0;
                    }
                    else if (itemY.IsFolder)
                    {
                        if (order == SortOrder.Ascending)
                            return 1;
                        else if (order == SortOrder.Descending)
                            return -1;
                        else
                            return 0;
                    }
                    else
                        return 0;
                }

                // A string Tag, when set, is compared instead of the displayed Text; a Tag of
                // another type throws InvalidCastException.
                String str = (String)itemX.SubItems[col].Tag;

                if (str == null)
                    str = itemX.SubItems[col].Text;

                var str2 = (String)itemY.SubItems[col].Tag;

                if (str2 == null)
                    str2 = itemY.SubItems[col].Text;

                ulong ul;
                ulong ulY;

                // Numeric comparison only when both values parse as ulong, e.g. "9" vs "10" gives
                // 9 < 10, while as strings "10" sorts first; negatives, decimals or one unparsable
                // side fall back to a case-insensitive string compare.
                bool bx = ulong.TryParse(str, out ul);
                bool by = ulong.TryParse(str2, out ulY);
                if (bx && by)
                    compareResult = ObjectCompare.Compare(ul, ulY);
                else
                    compareResult = ObjectCompare.Compare(str, str2);

                // Descending negates the result so the same comparison yields reverse order.
                if (order == SortOrder.Ascending)
                {
                    return compareResult;
                }
                else if (order == SortOrder.Descending)
                {
                    return (-compareResult);
                }
                else
                {
                    return 0;
                }
            }

            #endregion
        }

        #endregion

        #region Nested type: RestorePreset

        /// <summary>
        /// A structure that holds the Info to be received from the restore preset argument.
        /// </summary>
        public class RestorePreset
        {
            public string Email;
            public string Password;
            public bool IsRestoreAndContinue;
        }

        #endregion

        #region Nested type: ProgressBytes

        /// <summary>
        /// Holds the last copy and download byte counts seen, both starting at zero.
        /// </summary>
        private class ProgressBytes
        {
            public ulong LastCopyProgress;
            public ulong LastDownloadProgress;

            public ProgressBytes()
            {
                LastCopyProgress = 0;
                LastDownloadProgress = 0;
            }
        }

        #endregion

        #region Nested type: RestoreProgress

        /// <summary>
        /// Progress snapshot; FinalizeRestore fills it with final values, 100 percent, an empty
        /// current file and zero speed.
        /// </summary>
        public class RestoreProgress
        {
            public string CurrentFile;
            public int ProgressPercentage;
            public ulong FinishedCount;
            public ulong TotalCount;
            public ulong FailedCount;
            public ulong FinishedSize;
            public ulong TotalSize;
            public ulong Speed;
        }

        #endregion

        #endregion

        #region Logical methods

        /// <summary>
        /// Writes RestoreLog.htm into the data folder with one row per reported item, successful
        /// rows before failed ones, then opens it with the shell.
        /// </summary>
        private void BtnShowLogClick(object sender, EventArgs e)
        {
            var settings = Settings.GetInstance();
            // Getting log file's path
            string filePath = settings._DalvoniaPaths.DataFolderPath;
            // Without a data folder path the report can't be placed, so the click only logs and
            // returns.
            if (string.IsNullOrEmpty(filePath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get data folder path, unable to generate log", JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.INFO);
                return;
            }
            filePath = PathHelper.AddBS(filePath);
            filePath = filePath + "RestoreLog.htm";

            // Any existing report is deleted first; if that fails the method returns and nothing
            // is written or opened.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + filePath, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.ERROR);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.ERROR);
                    return;
                }
            }

            // Keys are copied into a new list so the loop walks a fixed set even if the worker's
            // list changes.
            List<ulong> itemsToDisplay = new List<ulong>(_restoreWorker.GetRestoreListKeys());
            StringBuilder Success = new StringBuilder();
            StringBuilder Failed = new StringBuilder();
            StringBuilder Output = new StringBuilder();

            // Output holds the page head and table start, Success and Failed collect rows, and the
            // closing tags go on Failed, so Output + Success + Failed forms the whole page.
            Output.Append("<!doctype html public \"-//w3c//dtd html 4.0 transitional//en\">");
            Output.Append("<html><head><title>");
            Output.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE", true));
            Output.Append("</title><style>body{font-family:arial;margin:0px;padding:0px;}td{padding-left:15px;padding-top:5px;padding-bottom:5px;border-bottom:solid 1px #dddddd;font-size:14px;}span{color:#999999; font-size:12px; padding-left:10px;}</style></head>");
            Output.Append("<body>");
            Output.Append("<table style=\"width:100%;\" cellpadding=\"0\" cellspacing=\"0\">");
            Output.Append("<tr><td colspan=\"2\" style=\"background-color:#3897d6;width:100%;height:40px;color:white;\">");
            Output.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE", true));
            Output.Append("</td></tr>");
            foreach (ulong key in itemsToDisplay)
            {
                RestoreFileInfoItem info = _restoreWorker.GetItemInRestoreListByID(key);
                // Block-file entries are listed only when they are the block source.
                if (info.IsBlockFile && !info.IsBlockSource)
                    continue;
                // Items the worker has not finished are reported with OtherErrors instead of
                // asking for their error.
                RestoreErrors err = _restoreWorker.IsItemRestoreFinished(key) ? _restoreWorker.GetRestoreError(key) : RestoreErrors.OtherErrors;
                string strerr = GetErrorString(err);
                bool bSuccess = info.IsRestoreSuccess;
                // The shown path is the restore location when set, else the original file path; a
                // finished item's non-empty ItemPath overrides both.
                string path = !string.IsNullOrEmpty(info.RestoreLocation) ? info.RestoreLocation : info.FilePath;
                if (_restoreWorker.IsItemRestoreFinished(key))
                {
                    RestoreWorkers.FinishedItems ifi = _restoreWorker.GetFinishedItemById(key);
                    if (!String.IsNullOrEmpty(ifi.ItemPath))
                    {
                        path = ifi.ItemPath;
                    }
                }
                if (bSuccess)
                {
                    // Doubled separators are collapsed in one pass: two backslashes become one and
                    // "//" becomes "/", so three backslashes in a row end up as two.
                    string res = path;
                    res = res.Replace("\\\\", "\\");
                    res = res.Replace("//", "/");

                    Success.Append("<tr><td>");
                    Success.Append(res);

                    // A success with any error other than NoError is labelled as skipped rather
                    // than as restored.
                    if (err == RestoreErrors.NoError)
                        Success.Append(string.Format(" <span style=\"color:green;\">({0})<span>&nbsp;<span></span></td>", GHelper.GetResourceString("RESTORE_LOG_SUCCESS", true)));
                    else
                    {
                        Success.Append(string.Format(" <span style=\"color:green;\">({0})<span>&nbsp;<span></span></td>", GHelper.GetResourceString("IDS_ERR_RESTORE_SKIPPED", true)));
                    }
                }
                else
                {
                    string res = path;
                    res = res.Replace("\\\\", "\\");
                    res = res.Replace("//", "/");
                    Failed.Append("<tr><td>");
                    Failed.Append(res);
                    Failed.Append(string.Format(" <span style=\"color:red;\" >({0})<span>&nbsp;<span style=\"color:silver;\">({1})</span></td>", GHelper.GetResourceString("RESTORE_LOG_FAILED", true), strerr));
                }
            }
            Failed.Append("</table></body></html>");

            try
            {

                // The page is written as UTF-8; if writing fails the method logs and returns
                // without trying to open it.
                File.WriteAllText(filePath, Output + Success.ToString() + Failed, Encoding.UTF8);
                GC.Collect();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to write to file: " + filePath, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.ERROR);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.ERROR);
                return;
            }


            // Opening is tried twice: a plain Process.Start, then on failure a shell start with
            // ErrorDialog set so the system shows a dialog if no program can open the file.
            bool bOpenedLog = false;
            try
            {
                Process.Start(filePath);
                bOpenedLog = true;
            }
            catch (Exception exc1)
            {
                CoreStaticMembers.ologger.LogException("Exception opening log file: ", exc1);
            }

            if (bOpenedLog == false)
            {
                try
                {
                    ProcessStartInfo psInfo = new ProcessStartInfo(filePath);
                    psInfo.ErrorDialog = true;
                    psInfo.UseShellExecute = true;
                    Process.Start(psInfo);
                }
                catch (Exception exc2)
                {
                    CoreStaticMembers.ologger.LogException("Exception opening log file: ", exc2);
                }
            }
        }

        /// <summary>
        /// Check if the restore&continue process completed without any error or interruption.
        /// NOTE: The curernt method returning False doesn't mean that the restore process actually failed.
        /// </summary>
        /// <returns></returns>
        public bool IsRestoreAndContinueSuccess()
        {
            return _restoreAndContinueSuccess;
        }

        /// <summary>
        /// True when the restore was not aborted, or was aborted after every counted item finished;
        /// e.g. aborted with 7 of 10 finished gives false, so the finish page reports 7 rather than
        /// 10.
        /// </summary>
        private bool AllFilesProcessed()
        {
            return !IsAbort() ||        // restore wasn't aborted
                   _totalItemsFinished == _totalFilesCount;     // or restore was finished but before showing finish screen a cancel has occurred
        }

        /// <summary>
        /// Called from worker threads; Invoke runs it again on the UI thread and waits, reusing one
        /// cached delegate.
        /// </summary>
        private void FinalizeRestore()
        {
            if (InvokeRequired)
            {
                if (_delFinalize == null)
                    _delFinalize = new FinalizeRestoreDelegate(FinalizeRestore);
                Invoke(_delFinalize);
                return;
            }

            // The completion callbacks are started with delegate BeginInvoke, so they run
            // asynchronously and this method does not wait for them.
            if (_restoreCompleted != null)
                _restoreCompleted.BeginInvoke(null, null);

            // Each finish value picks the full total when AllFilesProcessed holds, else the amount
            // actually reached.
            _stopReportCount = (long)(AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished);

            var strCount = string.Format("{0}/{1}", AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished, _totalFilesCount);

            lblRestoreFinishedRestored.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), strCount);

            // The worker's nTotalCopySize is used as the total size when positive; otherwise
            // _totalRestoreSize is.
            var size = _restoreWorker != null && _restoreWorker.nTotalCopySize > 0 ? _restoreWorker.nTotalCopySize : _totalRestoreSize;

            _stopReportSize = (long)(AllFilesProcessed() ? size : _totalSizeProcessed);

            lblRestoreFinishedSize.Text = string.Format("{0}/{1}", GHelper.SizeFormat(AllFilesProcessed() ? size : _totalSizeProcessed), GHelper.SizeFormat(size));

            lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);

            // Failed shows _totalFailedCount when all files were processed, else the unfinished
            // count as failures; e.g. 10 total and 7 finished after an abort shows 3, and a
            // finished count above the total shows 0.
            lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true),
                                                          AllFilesProcessed()
                                                              ? _totalFailedCount
                                                              : _totalFilesCount > _totalItemsFinished
                                                                    ? _totalFilesCount - _totalItemsFinished
                                                                    : 0);

            // The finish bar is drawn full and the percent shows 100 regardless of how many items
            // completed.
            lblFinishProgressPercent.Text = "100%";
            panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
            panelFinishProgBar.Left = panalFinishProgBarContainer.Left;


            if (_progressSet == null)
                _progressSet = new RestoreProgress();
            _progressSet.CurrentFile = "";
            _progressSet.FailedCount = _totalFailedCount;
            _progressSet.FinishedCount = AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished;
            _progressSet.TotalCount = _totalFilesCount;
            _progressSet.ProgressPercentage = 100;
            _progressSet.FinishedSize = AllFilesProcessed() ? size : _totalSizeProcessed;
            _progressSet.TotalSize = size;
            _progressSet.Speed = 0;

            // Without an interactive session there is no finish page: data is cleared,
            // ForceCloseUI(false) keeps cold-storage job data by committing pending work, and the
            // app exits.
            if (!QuavaNixMain.IsInteractive())
            {
                ClearData();
                ForceCloseUI(false);

                _bFormClosing = true;
                QuavaNixMain.CloseApp();
                return;
            }

            #region Restore & Continue Stuffs

            // For restore-and-continue runs with failures and no aborted population, a modal
            // failure dialog offers the log and a retry; Retry clears data and returns to the
            // browse page, skipping the completion signal and finish page, while other codes
            // continue below.
            if (_backupContinueOpts != null &&
                _backupContinueOpts.IsRestoreAndContinue &&
                !_bPopulationAborted && _totalFailedCount > 0)
            {
                var migrationRestoreFailureForm = new MigrationRestoreFail();
                migrationRestoreFailureForm.eventShowLog += ShowLog;
                migrationRestoreFailureForm.StartPosition = FormStartPosition.CenterParent;

                migrationRestoreFailureForm.ShowDialog();

                switch (migrationRestoreFailureForm.Code)
                {
                    case MigrationRestoreFail.ExitCode.Retry:
                        ClearData();
                        GotoPage(Pages.PageBrowse);
                        return;
                }
            }

            #endregion

            // clear the final data
            ClearData();

            // The completion event is set only after ClearData and is never set on the retry or
            // non-interactive paths.
            if (_sendCompleteResponse != null)
            {
                _sendCompleteResponse.Set();
            }

            // show the finish screen
            GotoPage(Pages.PageFinish);
        }

        /// <summary>
        /// Empties and deletes the cold-storage job folder, trying up to 5 times with no delay;
        /// after the first success the registry run command is written, and a failure there is
        /// ignored and does not count as a failed try.
        /// </summary>
        private void ClearCSData()
        {
            if (Directory.Exists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
            {
                var delTries = 0;
                var isSuccess = false;

                do
                {
                    try
                    {
                        PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        isSuccess = true;

                        try
                        {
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
                        delTries++;
                    }
                } while (delTries < 5 && !isSuccess);
            }
        }

        /// <summary>
        /// Resets per-run state: _restoreNames under its own lock, the two counters under their
        /// static locks, the rest without locks; it also stops the download, the cold-storage
        /// timers and deletes the remote restore info file.
        /// </summary>
        private void ClearData()
        {
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();
            _currentDownloadBatchFinishedIDs.Clear();
            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;
            _totalFilesCount = 0;
            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }
            if (_downloadHandler != null)
            {
                _downloadHandler.vDownloadAbort(false);
            }

            StopColdStorageListTimer();
            StopAbortFilesTimer();

            // _restoreWorker is dereferenced here, so it must be set before ClearData runs; the
            // download cache is kept when an old cold-storage restore is being continued.
            if (Directory.Exists(_restoreWorker.Options.sDownloadCacheFolder)
                && !ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(_restoreWorker.Options.sDownloadCacheFolder);

            }
            // Any exception from deleting the remote restore info file is swallowed.
            try
            {
                File.Delete(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Matches ForceCloseUI, whose parameters both default to true.
        /// </summary>
        public delegate bool ForceCloseUIDel(bool bAbortedByUser, bool bForceInvoke);

        /// <summary>
        /// Marks the form closing, signals the abort event and stops the worker, download handler,
        /// browser manager and both listing threads; always returns true.
        /// </summary>
        public bool ForceCloseUI(bool bAbortedByUser = true, bool bForceInvoke = true)
        {
            CoreStaticMembers.ologger.LogToFile("Force close UI detected");
            _bFormClosing = true;


            if (_abortEvent != null)
                _abortEvent.Set();

            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false);
            if (browserManager != null)
                browserManager.Abort();

            // Each listing thread is aborted and then joined, so the caller waits until the thread
            // has ended.
            if(_FetchFilesthread != null && _FetchFilesthread.IsAlive)
            {
                _FetchFilesthread.Abort();
                _FetchFilesthread.Join();
            }

            if(_GetMachinesThread != null && _GetMachinesThread.IsAlive)
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }

            // For cold-storage restores, a close not started by the user commits pending
            // transactions and clears the worker only when its database is connected, keeping the
            // job for later; a user abort clears the worker and deletes the job folder via
            // ClearCSData.
            if(_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                if (!bAbortedByUser)
                {
                    if (_restoreWorker.IsDBConnected)
                    {
                        _restoreWorker.ForceCommitAllPendingTransactions(false);
                        _restoreWorker.ClearWorker();
                    }
                }
                else
                {
                    _restoreWorker.ClearWorker();
                    ClearCSData();
                }
            }

            return true;
        }

        public bool IsRunning()
        {
            return _CurrentPage == Pages.PageProgress;
        }

        /// <summary>
        /// While the restore runs, a shutdown or Application.Exit call force-closes and exits,
        /// while any other close is cancelled, reported through UIClosing and the window is only
        /// hidden.
        /// </summary>
        private void OnFormClose(object sender, FormClosingEventArgs e)
        {
            if (_CurrentPage == Pages.PageProgress)
            {
                CoreStaticMembers.ologger.LogToFile("Close reason: " + e.CloseReason.ToString());
                if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall)
                {
                    ForceCloseUI(false);

                    _bFormClosing = true;
                    QuavaNixMain.CloseApp();
                }
                else
                {
                    e.Cancel = true;
                    QuavaNixMain.UIClosing();
                }
                Hide();
                return;
            }

            // The abort warning is asked only for a close started in an interactive session when
            // the restore is neither done nor already aborting; No cancels the close.
            if (!IsRestoreDone()) //the userclicked on the X of the form
            {
                //check to see if a restore process is running of if the user just let the form open!
                if (e.CloseReason != CloseReason.WindowsShutDown &&
                    e.CloseReason != CloseReason.ApplicationExitCall &&
                    !IsAbort() &&
                    Environment.UserInteractive &&
                    DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true),
                                                GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                {
                    e.Cancel = true;
                    return;
                }

            }
            Hide();

            // ForceCloseUI is called with its defaults here, so a cold-storage job is treated as a
            // user abort and its data deleted.
            if (!ForceCloseUI() && e.CloseReason != CloseReason.WindowsShutDown &&
                e.CloseReason != CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                return;
            }

            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false);
            if (_downloadThread != null && _downloadThread.IsAlive)
            {
                _downloadThread.Abort();
            }


            // The closing flag is set again just before exiting the application.
            _bFormClosing = true;

            QuavaNixMain.CloseApp();
        }

        /// <summary>
        /// Does nothing if an abort is already under way; otherwise brings the form to the front
        /// and asks for confirmation before stopping.
        /// </summary>
        private void BtnAbortRestoreClick(object sender, EventArgs e)
        {
            if (IsAbort()) return;

            Show();
            GMessageBox.Win32.SetForegroundWindow(Handle);

            if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true),
                                        GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
            {
                return;
            }

            // The form stays open and on its page; only the abort event, worker and download are
            // stopped here.
            CoreStaticMembers.ologger.LogToFile("Aborting Restore");

            if (_abortEvent != null)
                _abortEvent.Set();

            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();

            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false); //avoid the notification

            // Cold-storage aborts also drop the chunk cache, abort the job and delete its local
            // data.
            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                _restoreWorker.ClearChunkCache();
                AbortColdStorageJob(false);
                ClearCSData();
            }
        }

        #region Frm.Finish

        /// <summary>
        /// Stops the worker and download, cleans up cold-storage state, then Close() runs
        /// OnFormClose, which also exits the application.
        /// </summary>
        private void BtnFinishClick(object sender, EventArgs e)
        {
            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort(false); //avoid the notification

            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                _restoreWorker.ClearChunkCache();
                // The cold-storage job is aborted only if it was not aborted already.
                if (!(_bIsCSJobAlreadyAborted))
                {
                    AbortColdStorageJob(false);
                }
                ClearCSData();
            }
            Close();
        }

        #endregion

        #endregion

        /// <summary>
        /// Delegate types matching handler signatures; FinalizeRestore shows the pattern of
        /// wrapping a method in one to pass to Invoke for a UI-thread call.
        /// </summary>
        public delegate void ResumeBackupDelegate();

        public delegate void AbortBackupDelegate();

        private delegate bool ShowPendingCSJobsDelegate();

        private delegate void ShowNonBlockDel(String message, Int32 LinkId, String LinkText);

        private delegate void ShowOriginalDestinationRootErrorDelegate(String Drive);

        private delegate void HideNonBlock();

        private delegate void DownloadErrorHandlerDelegate(object[] param);

        private delegate void UpdateMachinesListDel(List<BrowserManage.MachineItem> Machines);

        private delegate void UpdateFilesListDel(object[] args);

        private delegate void RefreshViewDelegate();
        private delegate void RefreshStateDelegate();
        private delegate void ComputeProgressDelegate(object[] obj);

        private delegate void AddItemCallback(object o);

        private delegate void UpdateProgressDel(object[] args);

        private delegate void SetBrowserWorkingStateDelegate();

        private delegate void SetBrowseIdleStateDelegate();

        private delegate void VoidIntDelegate(int n, bool b);

        private delegate void SetCSIdleDelegate();

        private delegate void SetCSCalculatingDelegate();

        private delegate void AbortCSJobDelegate(bool bHide);

        private delegate void WorkAreaCheckDelegate(object sender, ElapsedEventArgs e);
        private delegate void t_TransitionCompletedEventDelegate(object sender, Transitions.Transition.Args e);
        private delegate void FinishDelegate();
        private delegate void FinalizeRestoreDelegate();
        private delegate void ShowLogDelegate();

        public delegate int getCurrentItemCallBack(object LV);
        public delegate bool getIndeterminedItemCallBack(int ItemsCount);
    }

#region Additional checking classes

    /// <summary>
    /// VersionNumber starts at -1 rather than 0, and SelectedFile starts null.
    /// </summary>
    public class FileVersion
    {
        public int VersionNumber { get; set; }
        public string SelectedFile { get; set; }

        public FileVersion()
        {
            this.VersionNumber = -1;
        }
    }

    class RestorePopulationManager
    {
        public RestorePopulationManager()
        {
        }
    }
#endregion
}
