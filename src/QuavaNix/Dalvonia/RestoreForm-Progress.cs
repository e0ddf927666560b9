/*
 * Turns restore-worker and downloader callbacks into progress on the restore form. CopyProgress,
 * CopyComplete, XDeltaComplete and DownloadComplete build ProgressInfo reports and marshal them to
 * ComputeProgress on the UI thread through Invoke or BeginInvoke. ComputeProgress keeps a byte
 * baseline per resolved file ID and adds only new bytes to the download and copy totals. It
 * weights those totals 70/30 into a processed size and throttles refreshes to UpdateProgressUI,
 * which sets labels, animates the bar and fills the RestoreProgress snapshot that GetProgressStats
 * returns. The completion handlers record finished items in the worker, clear per-item fields,
 * count failures and signal _restoreFinishEvent.
 */
using System;
using System.Threading;
using JalteTra;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using Dalvonia.RestoreManager;
using System.IO;
using System.Collections.Generic;
using LanreNor;

namespace Dalvonia
{
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        //This function computes the current progress and then makes a delegate to update the UI
        void ComputeProgress(object[] obj)
        {
            // The whole body holds LockProgress, and finally releases it, so early returns and
            // swallowed exceptions still unlock. Callers reach this method through Invoke or
            // BeginInvoke, so it runs on the UI thread. Its own Invoke of UpdateProgressUI
            // therefore runs on that same thread, and the lock (LockProgress) there re-enters the
            // monitor held here.
            try
            {
                //------------We'll use this to count the items finished --------------------
                // obtain all locks
                Monitor.Enter(LockProgress);

                // obj[0] must be a ProgressInfo; a null report leaves every counter unchanged.
                ProgressInfo pInfo = (ProgressInfo)obj[0];
                if (pInfo == null)
                    return;

                // The worker maps an offset (chunk) ID to its owning file ID, so all chunks of a
                // ranged file share one entry; a result of 0 means the ID is not an offset and the
                // raw fileId is used as the key.
                ulong ID = _restoreWorker.GetFileIdFromOffset(pInfo.fileId);
                if (ID == 0)
                    ID = pInfo.fileId;

                // _restoreStatusCount holds one entry per ID while reports carry Count of 1 or
                // more, storing Count - 1 (Count 3 stores 2); a duplicate ID keeps its first
                // value, and a report with Count below 1 removes the entry. Its size is what
                // GetStatusString reports as the number of files in flight.
                if (pInfo.Count >= 1)
                {
                    if (!this._restoreStatusCount.ContainsKey(ID))
                    {
                        this._restoreStatusCount.Add(ID, (int)pInfo.Count - 1);
                    }
                }
                else
                {
                    try
                    {
                        if (this._restoreStatusCount.ContainsKey(ID))
                        {
                            this._restoreStatusCount.Remove(ID);
                        }
                    }
                    catch { }
                }

                // A report claiming more bytes than the file's total is dropped here, after the
                // status entry above has already been updated but before any byte counter changes.
                if (pInfo.ProgressSizeBytes > pInfo.TotalFileSizeBytes)
                    return;

                // An ID already tracked is measured against its stored baseline; an unseen ID goes
                // to the else branch, which seeds a baseline from the report.
                if (this._currentFilesProgress.ContainsKey(ID))
                {
                    string fileName = pInfo.fileName;
                    try
                    {
                        lock (this._restoreNames)
                        {
                            // Only incomplete reports with a non-empty name are added, and each
                            // name once; GetStatusString uses this list as a fallback name, and
                            // the 98% clamp below treats a non-empty list as work still running.
                            if (!this._restoreNames.Contains(fileName) && !pInfo.bComplete && !String.IsNullOrEmpty(fileName))
                                this._restoreNames.Add(fileName);
                        }
                    }
                    catch { }

                    ProgressBytes pb;
                    switch (pInfo.type)
                    {
                        case ProgressInfo.ProgressType.copyData:
                            this._currentFilesProgress.TryGetValue(ID, out pb);
                            if (pb == null)
                                pb = new ProgressBytes();

                            // Only the growth since the last report counts. A report lower than
                            // the stored baseline gives a negative difference and is ignored, e.g.
                            // baseline 500 and report 300 give -200 and the switch breaks without
                            // storing anything.
                            long difference = (long)(pInfo.ProgressSizeBytes - pb.LastCopyProgress);
                            if (difference < 0)
                                break;

                            // Reports are cumulative per file, so adding only the difference
                            // counts each byte once: reports of 100, 250 and 400 add 100, 150 and
                            // 150.
                            this._currentCopyBytes += (ulong)difference;
                            pb.LastCopyProgress = pInfo.ProgressSizeBytes;

                            // Copy and download baselines share one ProgressBytes per ID, so
                            // removing it on completion drops both; a later report for the same ID
                            // is then treated as new in the else branch.
                            if (pInfo.bComplete)
                            {
                                try
                                {
                                    this._currentFilesProgress.Remove(ID);
                                }
                                catch { }
                            }
                            else
                                this._currentFilesProgress[ID] = pb;
                            break;

                        // Handled like copyData, but the stored baseline is 10% of the reported
                        // progress: a report of 1000 adds 1000 minus the previous baseline to the
                        // copy total and stores 100.
                        case ProgressInfo.ProgressType.localXdelta:
                            this._currentFilesProgress.TryGetValue(ID, out pb);
                            if (pb == null)
                                pb = new ProgressBytes();

                            difference = (long)(pInfo.ProgressSizeBytes - pb.LastCopyProgress);
                            if (difference < 0)
                                break;

                            this._currentCopyBytes += (ulong)difference;
                            pb.LastCopyProgress = (ulong)(pInfo.ProgressSizeBytes * 0.1);

                            if (pInfo.bComplete)
                            {
                                try
                                {
                                    this._currentFilesProgress.Remove(ID);
                                }
                                catch { }
                            }
                            else
                                this._currentFilesProgress[ID] = pb;
                            break;

                        // Download reports compare against LastDownloadProgress; a zero difference
                        // is ignored as well as a negative one, and this branch keeps the entry
                        // whatever bComplete says.
                        case ProgressInfo.ProgressType.download:
                            this._currentFilesProgress.TryGetValue(ID, out pb);
                            if (pb == null)
                                pb = new ProgressBytes();

                            difference = (long)(pInfo.ProgressSizeBytes - pb.LastDownloadProgress);
                            if(difference <= 0)
                                break;

                            this._currentDownloadBytes += (ulong)difference;
                            pb.LastDownloadProgress = pInfo.ProgressSizeBytes;

                            this._currentFilesProgress[ID] = pb;
                            break;
                    }
                }
                else
                {
                    // First report for an ID: the whole reported amount counts as new bytes. The
                    // baseline is kept only for incomplete reports, so a one-shot completion
                    // report adds its full size once and leaves no entry behind.
                    ProgressBytes pb = new ProgressBytes();
                    if (pInfo.type == ProgressInfo.ProgressType.download)
                    {
                        pb.LastDownloadProgress = pInfo.ProgressSizeBytes;
                        this._currentDownloadBytes += pInfo.ProgressSizeBytes;
                    }
                    else if (pInfo.type == ProgressInfo.ProgressType.copyData)
                    {
                        pb.LastCopyProgress = pInfo.ProgressSizeBytes;
                        this._currentCopyBytes += pInfo.ProgressSizeBytes;
                    }
                    else if (pInfo.type == ProgressInfo.ProgressType.localXdelta)
                    {
                        pb.LastCopyProgress = pInfo.ProgressSizeBytes;
                        this._currentCopyBytes += pInfo.ProgressSizeBytes;
                    }

                    if (!pInfo.bComplete)
                        this._currentFilesProgress[ID] = pb;
                }

                //calculate the finished size
                // Download - 70%
                // Copy - 30% 
                this._totalSizeProcessed = (ulong)((float)0.7 * this._currentDownloadBytes);
                // The processed size is rebuilt from both totals on every call rather than
                // accumulated, e.g. 1000 downloaded and 1000 copied bytes give 700 + 300 = 1000;
                // the products are taken in float, so very large byte counts come out rounded to
                // float precision.
                this._totalSizeProcessed += (ulong)((float)0.3 * this._currentCopyBytes);

                // The finished-item count only changes on completion reports; it is read from the
                // worker under FinishedCountLock and becomes 0 if the worker is null.
                if (pInfo.bComplete)
                    lock (FinishedCountLock)
                        this._totalItemsFinished = (ulong)(this._restoreWorker == null ? 0 : this._restoreWorker.GetFinishedItemsCount());

                // Overshoot in size or item count pins processed to the total size. Otherwise,
                // while items remain unfinished or names are still listed, anything above 98% is
                // set to 99% so the bar cannot show complete early: with a total of 1000, a
                // processed size of 999 becomes 990.
                if (this._totalSizeProcessed > this._totalRestoreSize || this._totalItemsFinished > this._totalFilesCount)
                {
                    this._totalSizeProcessed = this._totalRestoreSize;
                }
                else
                {
                    if (this._totalItemsFinished != this._totalFilesCount || this._restoreNames.Count > 0)
                    {
                        if (((double)this._totalSizeProcessed / (double)this._totalRestoreSize) > 0.98)
                            this._totalSizeProcessed = (ulong)((float)0.99 * this._totalRestoreSize);
                    }
                }

                //*** Here - This is the only place instance delegate is used to update the UI during restore *** //
                //Create a delegate to update UI
                int milisecondInterval = 2000 / (Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount);
                // The refresh interval computed above is 2000 ms divided by the processor count
                // capped at 4: 1 CPU gives 2000 ms, 2 give 1000 ms, 4 or more give 500 ms.
                DateTime now = DateTime.Now;
                TimeSpan interval = new TimeSpan(0, 0, 0, 0, milisecondInterval);

                // Between refreshes the totals still update; they reach the screen on the next
                // report past the interval, or at once when the report sets bForceRefresh.
                if (now >= _lastProgress.Add(interval) || pInfo.bForceRefresh)
                {
                    if (!_bFormClosing)
                    {
                        UpdateProgressDel update = new UpdateProgressDel(UpdateProgressUI);
                        object[] objToInvoke = new object[2] { this._totalSizeProcessed, pInfo };
                        // Passes the processed size and the report; _lastProgress advances only
                        // when a refresh is actually sent.
                        this.Invoke(update, new object[] { objToInvoke });
                        _lastProgress = now;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                //exit all monitors
                Monitor.Exit(LockProgress);
            } 
        }

        /// <summary>
        /// Negative and NaN speeds are stored as 0; other values are truncated to whole bytes, e.g.
        /// 1536.7 becomes 1536, under SpeedLock, which UpdateProgressUI also takes to read the
        /// speed.
        /// </summary>
        private void UpdateDownloadSpeed(double dSpeedinBytes)
        {
            try
            {
                lock (SpeedLock)
                {

                    if (dSpeedinBytes < 0 || double.IsNaN(dSpeedinBytes))
                        dSpeedinBytes = 0;

                    _downloadSpeed = (ulong) dSpeedinBytes;
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateProgressUI(object[] obj)
        {
            try
            {
                //*** Here - This is the only place instance delegate is used to update the UI during restore *** //
                lock (LockProgress)
                {
                    // obj[0] is the boxed processed size sent by ComputeProgress, and obj[1] is
                    // the report, which the checks below allow to be null.
                    ulong p = (ulong)obj[0];
                    ProgressInfo pInfo = (ProgressInfo)obj[1];

                    //Current size progress
                    int pPercent = (int)((float)(p * 100) / (float)(_totalRestoreSize > 0 ? _totalRestoreSize : p * 100)); // only size progress 
                    // The size percentage above is processed bytes over the total restore size,
                    // e.g. 450 of 1000 gives 45; when the total is 0 it divides by p * 100
                    // instead. A negative result is raised to 0, and 0 becomes 1 once any bytes
                    // are processed, so a started restore never shows 0%.
                    if (pPercent < 0)
                        pPercent = 0;

                    if (pPercent == 0 && this._totalSizeProcessed > 0)
                        pPercent = 1;

                    //Current Finished Items Progress
                    int numberFinished = (int)((float)(this._totalItemsFinished * 100) / (float)(_totalFilesCount > 0 ? _totalFilesCount : this._totalItemsFinished * 100));
                    // The item percentage is finished items over the total file count, e.g. 3 of
                    // 12 gives 25, with the same fallback divisor and the same negative clamp.
                    if (numberFinished < 0)
                        numberFinished = 0;

                    // Zero is raised to 1 once bytes are processed. The displayed total then
                    // weights the size percentage 70% and the item percentage 30%: 45% size and
                    // 25% items give 0.315 + 0.075 = 0.39, shown as 39% and drawn as 39% of the
                    // inner panel width.
                    if (numberFinished == 0 && this._totalSizeProcessed > 0)
                        numberFinished = 1;

                    //total percentage of the progress 
                    double totalProgressPrecet = ((0.7 * (pPercent / 100.0)) + (0.3 * numberFinished / 100.0));

                    //total progress pixel progress inner panel
                    int totalWidth = (int)(totalProgressPrecet * panelProgressBarInner.Width);

                    //update the line position and size ( total progress )

                    lblRestoreProgress.Text = String.Format("{0}%", (int)Math.Floor(totalProgressPrecet * 100));


                    //Now update the status labels
                    if (pInfo!=null)
                        lblFileNameStatus.Text = GetStatusString(pInfo.fileName);

                    // Above the worker's nTotalCopySize the finished size is shown as 99% of
                    // processed, e.g. 1100 against 1000 shows 1089. These labels use
                    // nTotalCopySize as the total, while the percentages use _totalRestoreSize.
                    ulong finished = this._totalSizeProcessed > this._restoreWorker.nTotalCopySize ? (ulong)(this._totalSizeProcessed * 0.99) : this._totalSizeProcessed;
                    string remainFiles = String.Format("{0}/{1}", this._totalItemsFinished, this._totalFilesCount);
                    lblRestoredFilesCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), remainFiles);
                    lblRestoreSize.Text = String.Format("{0}/{1}", GHelper.SizeFormat(finished), GHelper.SizeFormat(_restoreWorker.nTotalCopySize));

                    // Speed is only refreshed on download reports. For cold-storage restores it is
                    // forced to 0 when no file is in flight, no name is listed or the queues are
                    // idle; _isColdStorageIdle was just recomputed by GetStatusString above, so
                    // that call must stay before this block. Zero shows the not-available text.
                    if (pInfo != null && (pInfo.type == ProgressInfo.ProgressType.download))
                    {
                        lock (SpeedLock)
                        {
                            if (_restoreWorker.bIsColdStorageRestore)
                                if (_restoreStatusCount.Count == 0 || this._restoreNames.Count == 0 || this._isColdStorageIdle)
                                    _downloadSpeed = 0;

                            lblRestoreSpeed.Text = _downloadSpeed > 0 ? GHelper.SpeedFormat(_downloadSpeed) : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
                        }
                    }

                    lblFailedCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), _totalFailedCount);

                    // A 200 ms linear transition moves the outer bar panel to the new width; both
                    // Width and Left are offset by 10 pixels so the bar starts 10 pixels left of
                    // the inner panel.
                    Transitions.Transition t = new Transitions.Transition(new Transitions.TransitionType_Linear(200));
                    
                    t.add(panelProgressBar, "Width", totalWidth + 10);
                    t.add(panelProgressBar, "Left", panelProgressBarInner.Left - 10);
                    t.run();

                    // The snapshot is created on the first UI update and then refilled on every
                    // one. ProgressPercentage holds the size-only percentage, not the blended
                    // value shown in the label.
                    if (this._progressSet == null)
                        this._progressSet = new RestoreProgress ();

                    _progressSet.CurrentFile = pInfo != null ? pInfo.fileName : "";
                    _progressSet.FailedCount = this._totalFailedCount;
                    _progressSet.FinishedCount = this._totalItemsFinished;
                    _progressSet.TotalCount = this._totalFilesCount;
                    _progressSet.ProgressPercentage = pPercent;
                    _progressSet.FinishedSize = finished;
                    _progressSet.TotalSize = this._restoreWorker.nTotalCopySize;
                    lock (SpeedLock)
                    {
                        _progressSet.Speed = _downloadSpeed;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        //******************** Public Functions/Events/Delegates ************//

        public bool AbortRestoreAndClose()
        {
            // If an abort is already under way the method returns true without asking again.
            // Otherwise, answering No returns false and leaves the restore running. Answering Yes
            // sets the abort event, then aborts the worker and the downloader, each only if
            // present, and returns true.
            if (this.IsAbort())
                return true;
            if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
                return false;
            //Abort all events
            if (this._abortEvent != null)
                this._abortEvent.Set();
            //Tell restore to abort all as well
            if (this._restoreWorker != null)
                this._restoreWorker.AbortWorker();
            //Tell downloader to abort as well
            if (this._downloadHandler != null)
                this._downloadHandler.vDownloadAbort(false);

            return true;
        }

        public RestoreProgress GetProgressStats()
        {
            // Returns the same instance that UpdateProgressUI keeps mutating, or null before the
            // first UI update.
            return this._progressSet;
        }
        //******************** Private Helper Functions ************//

        #region region Helpers
        private string GetStatusString(string fileName)
        {
            // nDicCount is the number of IDs with status entries, read once so that every branch
            // below sees the same value; an abort overrides any other status.
            int nDicCount= _restoreStatusCount.Count;
            if (IsAbort())
                return GHelper.GetResourceString("RESTORE_STATUS_ABORTING");
            
            _nLastCount = nDicCount;

            string result = String.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING"),
                                          fileName);
            string strStatus = string.Empty;
            // Copy, delta and remaining download-batch work are summed; a total of 0 marks the
            // restore idle, a flag UpdateProgressUI reads for the cold-storage speed.
            int nCountAll = _restoreWorker.GetCopyQueueCount() + _restoreWorker.GetDeltaQueueCount();
            nCountAll += (int)(_downloadBatchEvent == null ? 0 : _downloadBatchEvent.GetRemainCount());
            this._isColdStorageIdle = (nCountAll <= 0);

            bool bFileNameIsEmpty = false;
            // With no name in the report, the first non-empty entry in _restoreNames is used. If
            // none exists the name counts as empty, and the readying text is shown instead.
            if (String.IsNullOrEmpty(fileName))
            {
                lock (this._restoreNames)
                {
                    foreach (string s in this._restoreNames)
                    {
                        if (!String.IsNullOrEmpty(s))
                        {
                            fileName = s;
                            result = String.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING"), fileName);
                            break;
                        }
                    }
                }

                if (String.IsNullOrEmpty(fileName))
                    bFileNameIsEmpty = true;
            }

            // Nothing in flight, idle queues or no name gives a readying status, or a wait status
            // for a cold-storage restore that has not received any item yet. Otherwise a suffix
            // counts the other files: 1 file adds nothing, 2 add the one-more text, and 5 pass 4
            // to the more-files format.
            if (nDicCount == 0 || _isColdStorageIdle || bFileNameIsEmpty)
            {
                if (!this._isAnyCSItemReceived && this._restoreWorker.bIsColdStorageRestore)
                    result = String.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT"));
                else
                    result = String.Format(GHelper.GetResourceString("RESTORE_STATUS_READYING"));
            }
            else if (nDicCount == 1)
                strStatus = String.Empty;
            else if (nDicCount == 2)
            {
                strStatus = " ";
                strStatus += GHelper.GetResourceString("RESTOR_STATUS_RESTORING_ONE_MORE");
            }
            else if (nDicCount > 2)
            {
                strStatus = " ";
                strStatus += String.Format(GHelper.GetResourceString("RESTOR_STATUS_RESTORING_MORE_FILES"), (nDicCount - 1));
            }

            result += strStatus;
            return result;
        }

        #endregion

        #region Download Events

        /// <summary>
        /// An empty FilePath means the ID is not in the restore list, so the report is skipped, as
        /// it is while the form closes. bComplete stays unset, so ComputeProgress keeps the
        /// baseline, and Invoke blocks the caller until ComputeProgress has run on the UI thread.
        /// </summary>
        void CopyProgress(ulong fileID, ulong totalSize, ulong transferredSize)
        {
            RestoreFileInfoItem rInfo = _restoreWorker.GetItemInRestoreListByID(fileID);
            if (!String.IsNullOrEmpty(rInfo.FilePath) && !this._bFormClosing)
            {
                ProgressInfo pInfo = new ProgressInfo();
                pInfo.type = ProgressInfo.ProgressType.copyData;
                pInfo.fileId = fileID;
                pInfo.fileName = Path.GetFileName(rInfo.RestoreLocation);
                pInfo.ProgressSizeBytes = transferredSize;
                pInfo.TotalFileSizeBytes = totalSize;

                ComputeProgressDelegate calc = new ComputeProgressDelegate(ComputeProgress);
                object[] objToInvoke = new object[1] { (object)pInfo };
                this.Invoke(calc, new object[] { objToInvoke });
            }
        }

        /// <summary>
        /// A delta item is looked up by its source ID. The source item is recorded as finished, and
        /// both it and a linked item are cleared in the restore list. Cold-storage entries are
        /// removed from the database, and a completion report for both files is sent.
        /// </summary>
        void XDeltaComplete(ulong sourceFileID, bool bSuccess, RestoreErrors error)
        {
            RestoreWorkers.DeltaItem rInfo = _restoreWorker.GetItemFromDeltaListByID(sourceFileID);
            if (rInfo != null && !this._bFormClosing)
            {
                // The source item's key in the restore and finished lists is the hash of its
                // FilePath; the recorded path prefers RestoreLocation.
                ulong ItemHash = HashGenerator.sComputeHashForString(rInfo.BlockSourceItem.FilePath);
                RestoreWorkers.FinishedItems finishedItem = new RestoreWorkers.FinishedItems()
                {
                    IsSuccess = bSuccess,
                    ItemPath =
                        (!String.IsNullOrEmpty(rInfo.BlockSourceItem.RestoreLocation) ? rInfo.BlockSourceItem.RestoreLocation : rInfo.BlockSourceItem.FilePath),
                    ItemPathHash = ItemHash,
                    ErrorCode = error
                };
                _restoreWorker.AddFileToFinishedList(finishedItem.ItemPathHash, finishedItem, true);

                RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(ItemHash);
                item.IsRestoreSuccess = bSuccess;
                item.TempCacheLocation = null;
                item.DownloadURL = null;
                item.RestoreLocation = null;
                item.ClearChunks();
                _restoreWorker.AddOrUpdateItemInRestoreList(ItemHash, item, true);

                // The linked item is keyed by hashing the decimal text of ItemHash; an empty
                // FilePath on the lookup result means there is no such item, and it is left alone.
                ulong deltaHash = HashGenerator.sComputeHashForString(ItemHash.ToString());
                item = _restoreWorker.GetItemInRestoreListByID(deltaHash);
                if (!String.IsNullOrEmpty(item.FilePath))
                {
                    item.IsRestoreSuccess = bSuccess;
                    item.TempCacheLocation = null;
                    item.DownloadURL = null;
                    item.RestoreLocation = null;
                    item.ClearChunks();
                    _restoreWorker.AddOrUpdateItemInRestoreList(deltaHash, item, true);
                }

                // Each database removal has its own try, so a failure on the source ID is logged
                // and does not skip removal of the linked ID.
                if (_restoreWorker.bIsColdStorageRestore)
                    try
                    {
                        this._restoreWorker.RemoveReadyCSItemFromDB(sourceFileID);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    }

                if (_restoreWorker.bIsColdStorageRestore)
                    try
                    {
                        this._restoreWorker.RemoveReadyCSItemFromDB(deltaHash);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    }

                // A failed delta counts as one failure here; CopyComplete does not count block
                // files that are not sources, so the pair adds one failure at this point.
                lock (FailedCountLock)
                {
                    if (!bSuccess)
                        this._totalFailedCount++;
                }

                ProgressInfo pInfo = new ProgressInfo();
                pInfo.type = ProgressInfo.ProgressType.localXdelta;
                pInfo.fileId = sourceFileID;
                pInfo.fileName = Path.GetFileName(rInfo.BlockSourceItem.RestoreLocation);
                // Progress equals the total, the flat sizes of both files, so the report passes
                // ComputeProgress's size check and completes the entry at 100%.
                pInfo.ProgressSizeBytes = (ulong)(rInfo.BlockSourceItem.FileSizeFlat + rInfo.BLockItem.FileSizeFlat);//100% computed here
                pInfo.TotalFileSizeBytes = (ulong)(rInfo.BlockSourceItem.FileSizeFlat + rInfo.BLockItem.FileSizeFlat);
                pInfo.bComplete = true;
                pInfo.bSuccess = bSuccess;

                ComputeProgressDelegate calc = new ComputeProgressDelegate(ComputeProgress);
                object[] objToInvoke = new object[1] { (object)pInfo };
                this.Invoke(calc, new object[] { objToInvoke });
            }

            // Signaled on every call, even when the delta item is missing or the form is closing.
            _restoreFinishEvent.Signal();
        }

        void CopyChunkComplete(ulong offsetId, bool bSuccess, RestoreErrors err)
        { }

        /// <summary>
        /// An empty path is reported inaccessible without a check; otherwise
        /// VerifyRestoreRequirements decides, with false as its second argument.
        /// </summary>
        bool VerfiyDestinationAccessibility(string destinationPath)
        {
            if (string.IsNullOrEmpty(destinationPath))
                return false;

            VerifyRestoreRequirements restoreVerification = new VerifyRestoreRequirements();
            return restoreVerification.IsLocationAccessible(destinationPath, false);
        }

        void CopyComplete(ulong fileID, bool bSuccess, RestoreErrors err)
        {
            //******* NOTE *********//
            //The location should have been prepared before item is added to the copy queue
            RestoreFileInfoItem rInfo = _restoreWorker.GetItemInRestoreListByID(fileID);

            // Left true, the finish event is signaled at the end; this covers plain items, failed
            // pairs and calls made while the form closes. It is cleared when the first half of a
            // block pair finishes, and when the second half hands delta work on.
            bool isNeedDelta = true; // Don't signal event if it is the progress of the source file

            if (!this._bFormClosing)
            {
                bool isCountReduced = false;

                //*******************************************NOTE********************************************//
                // Add a FinishedItems object for UI use to the restore worker - the progress bar can get some //
                // of its neccessary values only from the restore worker                                       //
                //*******************************************************************************************//
                ulong ItemHash = HashGenerator.sComputeHashForString(rInfo.FilePath);
                ProgressInfo pInfo;
                ComputeProgressDelegate calc;
                object[] objToInvoke;

                // A plain item is finished by its copy alone; block sources and block files finish
                // in pairs through the delta entry.
                if (!rInfo.IsBlockSource && !rInfo.IsBlockFile)
                {
                    RestoreWorkers.FinishedItems finishedItem = new RestoreWorkers.FinishedItems()
                    {
                        IsSuccess = bSuccess,
                        ItemPath = (!String.IsNullOrEmpty(rInfo.RestoreLocation) ? rInfo.RestoreLocation : rInfo.FilePath),
                        ItemPathHash = ItemHash,
                        ErrorCode = err,
                    };
                    this._restoreWorker.AddFileToFinishedList(finishedItem.ItemPathHash, finishedItem, true);//not thread safe

#region Clean the object in restore list
                    // The finished record above has already captured RestoreLocation, so clearing
                    // the item's fields only after building it keeps the shown path.
                    rInfo.DownloadURL = null;
                    rInfo.TempCacheLocation = null;
                    rInfo.RestoreLocation = null;
                    rInfo.TempDeltaRepository = null;
                    rInfo.ClearChunks();
                    rInfo.IsRestoreSuccess = bSuccess;
                    this._restoreWorker.AddOrUpdateItemInRestoreList(fileID, rInfo, true);
#endregion

                    // Only plain items set this flag, and it gates the cold-storage database
                    // removal below.
                    isCountReduced = true;
                }
                else
                {
                    // The pair's shared delta entry is keyed by the hash of this item's FilePath;
                    // IsAnyItemFinished tells whether this copy is the second half of the pair.
                    RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetItemFromDeltaListByID(ItemHash);
                    if (deltaItem.IsAnyItemFinished)
                    {
                        // The delta step runs only if the other half succeeded and this copy
                        // succeeded too.
                        if (deltaItem.bIsLinkedItemRestoredSuccessfully && bSuccess != false)
                        {
                            isNeedDelta = false;
                            bool bDestinationAccessible = true;
                            // Cold storage: an empty destination is built first and stored in both
                            // lists. Access is then checked under _lockVerify. On failure with a
                            // known path the user can Retry, which loops again, or Cancel; an
                            // empty path ends the loop without asking.
                            if (_restoreWorker.bIsColdStorageRestore)
                            {
                                bool bAnswer = false;
                                bool bRetry = true;
                                do
                                {
                                    if (String.IsNullOrEmpty(deltaItem.BlockSourceItem.RestoreLocation))
                                    {
                                        VerifyRestoreRequirements.BuildRestoreDestiantion(ref deltaItem.BlockSourceItem, this._restoreWorker.Options);
                                        RestoreFileInfoItem tmpItem = this._restoreWorker.GetItemInRestoreListByID(ItemHash);
                                        tmpItem.RestoreLocation = deltaItem.BlockSourceItem.RestoreLocation;
                                        this._restoreWorker.AddOrUpdateItemInRestoreList(ItemHash, tmpItem, true);
                                        this._restoreWorker.AddOrUpdateItemInDeltaList(ItemHash, deltaItem, true);
                                    }

                                    lock (_lockVerify)
                                    {
                                        bAnswer = this.VerfiyDestinationAccessibility(deltaItem.BlockSourceItem.RestoreLocation);
                                    }

                                    if (!bAnswer)
                                    {
                                        if (!String.IsNullOrEmpty(deltaItem.BlockSourceItem.RestoreLocation))
                                        {
                                            string msg = String.Format(GHelper.GetResourceString("IDS_RESTORE_DESTINATION_ERR"), deltaItem.BlockSourceItem.RestoreLocation);
                                            DialogResult result = GMessageBox.MsgBox.Show(msg, GHelper.GetResourceString("IDS_RESTORE_APP_TITLE"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                                            bRetry = (result == DialogResult.Retry);
                                        }
                                        else
                                            bRetry = false;
                                    }
                                } while (!bAnswer && bRetry != false);

                                // After giving up, the item is recorded as failed with a
                                // write-access error, and bSuccess is set false so it is counted
                                // below.
                                if (!bAnswer)
                                {
                                    bSuccess = false;
                                    RestoreWorkers.FinishedItems finishedItem = new RestoreWorkers.FinishedItems()
                                    {
                                        IsSuccess = false,
                                        ItemPath = (!String.IsNullOrEmpty(rInfo.RestoreLocation) ? rInfo.RestoreLocation : rInfo.FilePath),
                                        ItemPathHash = ItemHash,
                                        ErrorCode = RestoreErrors.RESTORE_ERR_WRITE_ACCESS,
                                    };
                                    this._restoreWorker.AddFileToFinishedList(finishedItem.ItemPathHash, finishedItem, true);//not thread safe
                                    
                                    rInfo.IsRestoreSuccess = false;
                                    this._restoreWorker.AddOrUpdateItemInRestoreList(fileID, rInfo, true);
                                    bDestinationAccessible = false;
                                }
                            }

                            // XDeltaComplete, called directly here for FakeComplete items, signals
                            // the finish event itself, which is why isNeedDelta was cleared; other
                            // items are queued for delta work.
                            if (bDestinationAccessible)
                            {
                                if (!rInfo.FakeComplete)
                                    this._restoreWorker.AddItemToDeltaQueue(deltaItem);
                                else
                                    XDeltaComplete(ItemHash, true, RestoreErrors.RESTORE_ERR_OK);
                            }
                        }
                        else
                        {
                            // One half of the pair failed, so the pair is recorded as failed with
                            // this copy's error, and isNeedDelta stays true to signal below.
                            bSuccess = false;

                            RestoreWorkers.FinishedItems finishedItem = new RestoreWorkers.FinishedItems() 
                            { 
                                IsSuccess = false,
                                ItemPath = (!String.IsNullOrEmpty(rInfo.RestoreLocation) ? rInfo.RestoreLocation : rInfo.FilePath), 
                                ItemPathHash = ItemHash, 
                                ErrorCode = err 
                            };
                            this._restoreWorker.AddFileToFinishedList(finishedItem.ItemPathHash, finishedItem, true);//not thread safe

                            rInfo.IsRestoreSuccess = false;
                            this._restoreWorker.AddOrUpdateItemInRestoreList(fileID, rInfo, true);
                        }
                    }
                    else
                    {
                        // First half of a pair: its outcome is stored in the delta entry for the
                        // second half to read, with no finished record and no signal yet.
                        isNeedDelta = false;
                        deltaItem.IsAnyItemFinished = true;
                        deltaItem.bIsLinkedItemRestoredSuccessfully = bSuccess;
                        rInfo.IsRestoreSuccess = bSuccess;
                        this._restoreWorker.AddOrUpdateItemInRestoreList(fileID, rInfo, true);
                        this._restoreWorker.AddOrUpdateItemInDeltaList(ItemHash, deltaItem, true);
                    }
                }

                // Plain items and block sources count as failures, but a block file that is not a
                // source does not. A failed ranged file is added to the cold-storage abort list.
                if (!bSuccess)
                {
                    lock (FailedCountLock)
                    {
                        if (!rInfo.IsBlockFile || rInfo.IsBlockSource)
                            this._totalFailedCount++;
                    }
                    if (rInfo.IsRangedFile)
                        this.AddCSFileToAbortList(fileID);
                }

                if (_restoreWorker.bIsColdStorageRestore && isCountReduced)
                    _restoreWorker.RemoveReadyCSItemFromDB(fileID);

                // Ranged files force pending transactions to commit on every completion, whether
                // or not the copy succeeded.
                if (rInfo.IsRangedFile)
                    _restoreWorker.ForceCommitAllPendingTransactions(true);

                // Every completion, including the first half of a pair, sends a report with
                // progress equal to the flat size so the copy total reaches the file's full size.
                pInfo = new ProgressInfo()
                {
                    type = ProgressInfo.ProgressType.copyData,
                    fileId = fileID,
                    fileName = Path.GetFileName(rInfo.RestoreLocation),
                    ProgressSizeBytes = rInfo.FileSizeFlat, // Always so the progress bar shows 100 %
                    TotalFileSizeBytes = rInfo.FileSizeFlat,
                    bComplete = true,
                    bSuccess = bSuccess
                };

                calc = new ComputeProgressDelegate(ComputeProgress);
                objToInvoke = new object[1] { (object)pInfo };
                this.Invoke(calc, new object[] { objToInvoke });
            }

            if(isNeedDelta)
                _restoreFinishEvent.Signal();
        }

        /// <summary>
        /// Completion callback for one download, which may be a single chunk of a ranged file.
        /// Every call decrements the in-flight count and signals the batch event. A successful
        /// download that needs copying is queued for copy; any other outcome goes straight to
        /// CopyComplete. Then a full-size download report is posted.
        /// </summary>
        void DownloadComplete(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy = true)
        {
            bool bFinishHandled = false;
            try
            {

                lock (_globalDownloadEventsLock)
                {
                    lock (_ndownloadcountlock)
                    {
                        // The in-flight count only decrements while above zero, so duplicate
                        // callbacks cannot drive it negative.
                        if (_ncdownloadCount > 0)
                        {
                            _ncdownloadCount--;
                            CoreStaticMembers.ologger.LogToFile(
                                                    String.Format(
                                                        "***********%%Download Complete%% Download Count: {0} *******************",
                                                        _ncdownloadCount));
                        }
                    }

                    if (_downloadBatchEvent != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("@@@@@@@@ SIGNALING COMPLETE EVENT COUNTDOWN");
                        _downloadBatchEvent.Signal();
                    }

                    // bOffsetele is true when fileID is a chunk (offset) ID that the worker maps
                    // to its owning file; tmpID is then the file ID used for the restore list.
                    bool bOffsetele = false;
                    ulong tmpID = _restoreWorker.GetFileIdFromOffset(fileID);
                    if (tmpID == 0)
                        tmpID = fileID;
                    else
                        bOffsetele = true;

                    RestoreFileInfoItem rInfo = _restoreWorker.GetItemInRestoreListByID(tmpID);
                    
                    CoreStaticMembers.ologger.LogToFile(String.Format("Download Completed for File: {0} ### Error: {1}", rInfo.FilePath, code));

                    if (!this._bFormClosing)
                    {
                        if (!String.IsNullOrEmpty(rInfo.FilePath))
                        {
                            lock (DownloadFinishLock)
                            {
                                // The batch's finished set holds the raw fileID, so chunks are
                                // tracked individually; duplicates are skipped, and nothing is
                                // recorded if the set is null.
                                if (_currentDownloadBatchFinishedIDs != null && !_currentDownloadBatchFinishedIDs.Contains(fileID))
                                    _currentDownloadBatchFinishedIDs.Add(fileID);
                            }

                            if (bNeedCopy && code == DalvoniaErrorCodes.DALVONIA_ERR_OK)
                            {
                                HideNonBlockingErrorMessage();

                                bool needCopy = true;
                                RestoreWorkers.CopyItem copyItem = new RestoreWorkers.CopyItem() { RestoreItem = rInfo };

                                // For a chunk of a ranged file only that byte range is copied,
                                // from the chunk's temp cache; an invalid chunk skips the copy and
                                // completes the file as failed.
                                if (rInfo.IsRangedFile)
                                {
                                    if (bOffsetele)
                                    {
                                        RestoreChunkInfo chunkInfo = rInfo.GetChunkInfoFromId(fileID);
                                        if (chunkInfo.IsValid)
                                        {
                                            copyItem.IsRanged = true;
                                            copyItem.RangeOffsetId = fileID;
                                            copyItem.RangeStart = chunkInfo.RangeStart;
                                            copyItem.RangeEnd = chunkInfo.RangeEnd;
                                            copyItem.ChunkLocation = chunkInfo.TempCacheLocation;
                                        }
                                        else
                                            needCopy = false;
                                    }
                                }

                                // The default status is RESTORE_ERR_ABORT, used when an invalid
                                // chunk skips the copy; an inaccessible cold-storage destination
                                // replaces it with a write-access error.
                                RestoreErrors status = RestoreErrors.RESTORE_ERR_ABORT;
                                if (_restoreWorker.bIsColdStorageRestore)
                                {
                                    if (needCopy)
                                    {
                                        bool bAnswer = false;
                                        bool bRetry = true;
                                        do
                                        {
                                            // Same destination check as in CopyComplete: the
                                            // location is built if empty, checked under
                                            // _lockVerify, and the user may retry until it is
                                            // accessible or cancel.
                                            if (String.IsNullOrEmpty(rInfo.RestoreLocation))
                                            {
                                                VerifyRestoreRequirements.BuildRestoreDestiantion(ref rInfo, this._restoreWorker.Options);
                                                this._restoreWorker.AddOrUpdateItemInRestoreList(tmpID, rInfo, true);
                                            }

                                            lock (_lockVerify)
                                            {
                                                bAnswer = this.VerfiyDestinationAccessibility(rInfo.RestoreLocation);
                                            }

                                            if (!bAnswer)
                                            {
                                                if (!String.IsNullOrEmpty(rInfo.RestoreLocation))
                                                {
                                                    string msg = String.Format(GHelper.GetResourceString("IDS_RESTORE_DESTINATION_ERR"), rInfo.RestoreLocation);
                                                    DialogResult result = GMessageBox.MsgBox.Show(msg, GHelper.GetResourceString("IDS_RESTORE_APP_TITLE"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                                                    bRetry = (result == DialogResult.Retry);
                                                }
                                                else
                                                    bRetry = false;
                                            }
                                        } while (!bAnswer && bRetry != false);

                                        if (!bAnswer)
                                        {
                                            needCopy = false;
                                            status = RestoreErrors.RESTORE_ERR_WRITE_ACCESS;
                                        }
                                    }
                                }

                                if (needCopy)
                                {
                                    this._restoreWorker.AddItemToCopyQueue(copyItem);//not thread safe
                                }
                                else
                                    CopyComplete(tmpID, false, status);
                                bFinishHandled = true;
                            }
                            else //EC11: abort
                            {
                                // A user abort is kept as given. Otherwise the error becomes OK
                                // when the download succeeded but needs no copy, or NETWORK when
                                // it failed; success follows the download code.
                                if (error != RestoreErrors.RESTORE_ERR_USER_ABORT)
                                    error = code == DalvoniaErrorCodes.DALVONIA_ERR_OK ? RestoreErrors.RESTORE_ERR_OK : RestoreErrors.RESTORE_ERR_NETWORK;

                                CopyComplete(tmpID, code == DalvoniaErrorCodes.DALVONIA_ERR_OK, error);
                                bFinishHandled = true;
                            }

                            ProgressInfo pInfo = new ProgressInfo()
                            {
                                type = ProgressInfo.ProgressType.download,
                                fileId = fileID,
                                fileName = Path.GetFileName(rInfo.RestoreLocation)
                            };

                            // Ranged files report FillSize and other files their compressed size,
                            // as both progress and total, so the download entry reaches 100%.
                            ulong fileSize = rInfo.IsRangedFile ? rInfo.FillSize : rInfo.FileSizeCompressed;
                            
                            pInfo.ProgressSizeBytes = fileSize; //Make sure the progress bar gets 100%
                            pInfo.TotalFileSizeBytes = fileSize; //Make sure the progress bar gets 100%

                            ComputeProgressDelegate calc = new ComputeProgressDelegate(ComputeProgress);
                            object[] objToInvoke = new object[1] { (object)pInfo };
                            // BeginInvoke queues the report without waiting, so it runs on the UI
                            // thread after this method has released its locks.
                            this.BeginInvoke(calc, new object[] { objToInvoke });
                        }
                        else
                        {
                            // An unknown item still signals the finish event before returning, so
                            // a waiter is not left short.
                            CoreStaticMembers.ologger.LogToFile("Downloaded item cannot be found in restore list",
                                                                LogActionStatus.Fail, LogActionType.Error);
                            bFinishHandled = true;
                            _restoreFinishEvent.Signal();
                            return;
                        }

                        if (code != DalvoniaErrorCodes.DALVONIA_ERR_OK)
                            CoreStaticMembers.ologger.LogToFile("Downloaded Failed: " + rInfo.FilePath,
                                                                LogActionStatus.Fail, LogActionType.Error);
                    }
                }
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                // If an exception struck before CopyComplete or the unknown-item branch handled
                // the item, the finish event is signaled here, unless the form is closing.
                if (!bFinishHandled && !this._bFormClosing)
                {
                    try
                    {
                        _restoreFinishEvent.Signal();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        #endregion
    }
}
