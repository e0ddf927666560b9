/*
 * Collects each file's backup outcome and periodically sends the list of backed-up files to the
 * server. AddFile puts successes into a queue capped at QueueCount and failures into a list kept
 * newest first. On each timer tick the queue is moved into _tempBackedupList, merged with any
 * batch the server has not yet confirmed, and sent on a new thread through _reportHandler. A batch
 * is dropped only when the server answers Fine; otherwise it is kept for the next tick. Failed
 * files are sent only when SendFailedFiles is called. The lock on _backedupFiles guards both the
 * queue and _tempBackedupList, and the lock on _failedFiles guards the failed list.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Dalvonia.BackupManager;
using System.Threading;
using LanreNor;
using Dalvonia.CommonTypes;
using Timer = System.Timers.Timer;

namespace Dalvonia
{
    class FilesReport
    {
        public delegate void RequestPendingCountDelegate();
        /// <summary>
        /// Raised synchronously on the sending thread by GetPendingCount, just before each report
        /// is built.
        /// </summary>
        public event RequestPendingCountDelegate _requestPendningCount;

        #region consts, members

        /// <summary>
        /// Caps the success queue and the resend batch at 1000 entries; for the failed list it is
        /// only the starting capacity.
        /// </summary>
        const int QueueCount = 1000;

        /// <summary>
        /// Running totals bumped by every AddFile call, independent of how many entries the lists
        /// still hold; they are zeroed only when a Clear method gets resetCount true or
        /// GetBackedupCount gets clearCount true.
        /// </summary>
        int _backedupFilesCount;
        int _failedFilesCount;
        int _pendingCount;

        /// <summary>
        /// Holds the newest successful entries since the last tick; its lock also guards
        /// _tempBackedupList.
        /// </summary>
        readonly Queue<FilesReportHelper.ReportFileInfo> _backedupFiles;
        /// <summary>
        /// Kept sorted newest first; an entry leaves only after a Fine reply to a failed-files
        /// report, or when a later success arrives for the same path.
        /// </summary>
        readonly List<FilesReportHelper.ReportFileInfo> _failedFiles;
        /// <summary>
        /// The batch being sent, or waiting to be resent; only a Fine completion clears it.
        /// </summary>
        readonly List<FilesReportHelper.ReportFileInfo> _tempBackedupList;

        readonly Timer _reportTimer;
        readonly FilesReportOnlineHandler _reportHandler;
        readonly FilesReportOnlineHandler _failedReportHandler;
        /// <summary>
        /// Replaced on every send; IsOnlineRequestPending reads it to avoid overlapping sends.
        /// </summary>
        Thread _onlineReportThread;

        #endregion

        public FilesReport()
        {
            _backedupFilesCount = _failedFilesCount = 0;
            _backedupFiles = new Queue<FilesReportHelper.ReportFileInfo>(QueueCount);
            _failedFiles = new List<FilesReportHelper.ReportFileInfo>(QueueCount);
            _tempBackedupList = new List<FilesReportHelper.ReportFileInfo>();

            // Default of 15 minutes, or 900000 ms.
            int tempInterval = 1000 * 60 * 15;

            try
            {
                // The setting is in minutes, so "5" becomes 300000 ms; a missing or non-numeric
                // value throws, and the catch keeps the 15-minute default.
                tempInterval = int.Parse(Settings.GetInstance().GetValue("AppConfig:FilesReportInterval", Settings.SettingsType.AppConfig));
                tempInterval *= (1000 * 60);
            }
            catch(Exception) { }

            // The two handlers differ only in RequestType, which picks the action name in the
            // request; each reports back to its own pair of callbacks.
            _reportHandler = new FilesReportOnlineHandler(Settings.GetInstance(), FilesReportOnlineHandler.RequestType.BackedUp);
            _reportHandler.eventFilesReportComplete += new FilesReportOnlineHandler.FilesReportCompleteDelegate(OnReportHandlerComplete);
            _reportHandler.eventFilesReportError += new FilesReportOnlineHandler.FilesReportErrorDelegate(OnReportHandlerError);

            _failedReportHandler = new FilesReportOnlineHandler(Settings.GetInstance(), FilesReportOnlineHandler.RequestType.Failed);
            _failedReportHandler.eventFilesReportComplete += new FilesReportOnlineHandler.FilesReportCompleteDelegate(OnFailedReportHandlerComplete);
            _failedReportHandler.eventFilesReportError += new FilesReportOnlineHandler.FilesReportErrorDelegate(OnFailerReportHandlerError);

            _reportTimer = new Timer { Interval = tempInterval };
            _reportTimer.Elapsed += new ElapsedEventHandler(OnReportTimerElapsed);
            // Elapsed fires on a thread-pool thread, so ticks run alongside AddFile calls; this is
            // why every list access takes a lock.
            _reportTimer.Start();
        }

        /// <summary>
        /// Stops any send and the timer, then empties both lists without resetting the counters.
        /// </summary>
        ~FilesReport()
        {
            AbortRequestThread();
            StopReportTimer();
            ClearSuccessFiles();
            ClearFailedFiles();
        }

        private void AbortRequestThread()
        {
            if(_onlineReportThread != null)
            {
                _onlineReportThread.Abort();
            }
        }

        private bool IsOnlineRequestPending()
        {
            // True while SendOnlineReport is still running; the timer tick skips its interval in
            // that case.
            return (_onlineReportThread != null && _onlineReportThread.IsAlive);
        }

        private void InitializeAndSendOnlineReport()
        {
            _onlineReportThread = new Thread(SendOnlineReport);
            _onlineReportThread.Start();
        }

        /// <summary>
        /// Zeroes the count and raises _requestPendningCount, so a subscriber can store a fresh
        /// value through SetPendingCount during the call. The method then returns whatever is
        /// stored, which is 0 when there is no subscriber or the subscriber stores nothing.
        /// </summary>
        private int GetPendingCount()
        {
            Interlocked.Exchange(ref _pendingCount, 0);

            if(_requestPendningCount != null)
            {
                _requestPendningCount();
            }

            return _pendingCount;
        }

        private void SendOnlineReport()
        {
            try
            {
                // The lock is held for the whole send, so success AddFile calls and timer ticks
                // wait until the request has been handed off; the handler gets a copy of the
                // batch, not the live list.
                lock (_backedupFiles)
                    SendReport(_reportHandler, new List<FilesReportHelper.ReportFileInfo>(_tempBackedupList));
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception while sending files report: " + ex.Message);
            }
        }

        // The report of these files goes to the server through its handler, with the account this machine was activated with.
        private void SendReport(FilesReportOnlineHandler handler, List<FilesReportHelper.ReportFileInfo> files)
        {
            // Settings, files and pending count must be set before vSendOnlineHandlerRequest,
            // which reads them to build the request.
            handler.SetSettings(Settings.GetInstance());
            handler.SetFiles(files);
            handler.SetPendingCount(GetPendingCount());

            MachineInfo oMachineInfo = new MachineInfo();
            // Machine info is reloaded from disk on every send and supplies the account and
            // machine GUID fields.
            oMachineInfo.bloadMachineInfoFromDisk();

            handler.vSendOnlineHandlerRequest(oMachineInfo);
        }

        /// <summary>
        /// With the default false, the running counter survives, so timer flushes do not change
        /// what GetBackedupCount returns.
        /// </summary>
        private void ClearSuccessFiles(bool resetCount = false)
        {
            lock(_backedupFiles)
            {
                _backedupFiles.Clear();

                if(resetCount)
                {
                    Interlocked.Exchange(ref _backedupFilesCount, 0);
                }
            }
        }

        private void ClearFailedFiles(bool resetCount = false)
        {
            lock(_failedFiles)
            {
                _failedFiles.Clear();

                if(resetCount)
                {
                    Interlocked.Exchange(ref _failedFilesCount, 0);
                }
            }
        }

        private void StopReportTimer()
        {
            if(_reportTimer == null)
            {
                return;
            }

            _reportTimer.Stop();
        }

        private FilesReportHelper.StorageType GetStorageType(FileFlags.FlagsNumbers flags)
        {
            // A bit test, so flags that include ColdStorage among other bits still count as Cold;
            // flags without it, including none, count as Instant.
            if((flags & FileFlags.FlagsNumbers.ColdStorage) == FileFlags.FlagsNumbers.ColdStorage)
            {
                return FilesReportHelper.StorageType.Cold;
            }
            else
            {
                return FilesReportHelper.StorageType.Instant;
            }
        }

        #region Event Handlers

        /// <summary>
        /// OnTimerElapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnReportTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Merging, clearing the queue and starting the thread happen under one lock, so an
            // AddFile cannot slip an entry between the copy and the clear.
            lock (_backedupFiles)
            {
                // While the previous send thread is alive, new successes keep building up in the
                // queue (oldest dropped past 1000) until a later tick.
                if (IsOnlineRequestPending())
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("A files report request is still pending response from server, skipping current interval");
                    return;
                }

                // A non-empty batch here means the last send ended in an error or a non-Fine
                // completion.
                bool hasFailedToSend = (_tempBackedupList.Count > 0);

                if (hasFailedToSend)
                {
                    //got some failed report left from previous trial
                    FilesReportHelper.ReportFileInfo[] tempBAckedupArray = _backedupFiles.ToArray();

                    bool exceedsQueueSize = false;

                    // Example: 300 unconfirmed entries plus 800 queued is 1100, which is over
                    // 1000, so the merged list is sorted newest first and the 100 oldest are cut.
                    if (tempBAckedupArray.Length + _tempBackedupList.Count > QueueCount)
                    {
                        exceedsQueueSize = true;
                    }

                    _tempBackedupList.AddRange(tempBAckedupArray);

                    //sort
                    if (exceedsQueueSize)
                    {
                        _tempBackedupList.Sort(new FilesReportHelper.ReportFileInfoDateDescendingComparer());
                        _tempBackedupList.RemoveRange(QueueCount, _tempBackedupList.Count - QueueCount);
                    }
                }
                else
                {
                    //send the backedup list
                    _tempBackedupList.Clear();
                    _tempBackedupList.AddRange(_backedupFiles);
                }

                //optimistically clear the list for new incoming registeries
                ClearSuccessFiles();

                // The queue was already emptied, so from here these entries exist only in
                // _tempBackedupList; when both were empty there is nothing to send and no thread
                // starts.
                if (_tempBackedupList.Count == 0)
                {
                    //no files to send
                    return;
                }

                //continue to send the report
                InitializeAndSendOnlineReport();
            }
        }

        private void OnFailedReportHandlerComplete(DalvoniaErrorCodes code)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed files report completed with error code: " + code);
            lock (_failedFiles)
            {
                // Any code other than Fine leaves the failed list intact, so the next
                // SendFailedFiles resends it.
                if (code == DalvoniaErrorCodes.Fine)
                {
                    //we sent the failed list successfully, it go go
                    _failedFiles.Clear();
                }
            }
        }

        private void OnFailerReportHandlerError(DalvoniaErrorCodes code)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed files report failed with error code: " + code);
            //we don't care about it now
        }

        /// <summary>
        /// OnReportHandlerComplete
        /// </summary>
        /// <param name="code"></param>
        void OnReportHandlerComplete(DalvoniaErrorCodes code)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Files report completed with error code: " + code);
            lock(_backedupFiles)
            {
                // A non-Fine code keeps the batch, and the next tick merges it with newly queued
                // successes.
                if(code == DalvoniaErrorCodes.Fine)
                {
                    //we sent the list successfully, it go go
                    _tempBackedupList.Clear();
                }
            }
        }

        /// <summary>
        /// OnReportHandlerError
        /// </summary>
        /// <param name="code"></param>
        void OnReportHandlerError(DalvoniaErrorCodes code)
        {
            // The batch is left in place; the next tick resends it together with new entries.
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Files report failed with error code: " + code);
            //we don't care about it now
        }

        #endregion

        #region Interfaces

        /// <summary>
        /// SetPendingCount
        /// </summary>
        /// <param name="pendingCount"></param>
        public void SetPendingCount(int pendingCount)
        {
            // A value stored outside the _requestPendningCount event is zeroed by GetPendingCount
            // before the next report, so only a value stored during that event is sent.
            Interlocked.Exchange(ref _pendingCount, pendingCount);
        }

        /// <summary>
        /// Forces the storage service to construct a report immediately, in addition to its scheduled timer call
        /// </summary>
        /// <param name="bStopTimer"></param>
        public void ForceSendReport(bool bStopTimer = false)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Force sending files report");

            if(bStopTimer)
            {
                StopReportTimer();
            }

            // Runs the tick logic synchronously on the caller's thread; the null args are fine
            // because the handler never reads them. The pending-send check still applies, and
            // stopping the timer only prevents later scheduled ticks.
            OnReportTimerElapsed(this, null);
        }

        /// <summary>
        /// SendFailedFiles
        /// </summary>
        public void SendFailedFiles()
        {
            try
            {
                if(_failedFiles.Count == 0)
                {
                    //no files to send
                    return;
                }

                // The copy lets later AddFile calls change _failedFiles without altering the list
                // being sent.
                List<FilesReportHelper.ReportFileInfo> _tempFailedList = new List<FilesReportHelper.ReportFileInfo>();
                _tempFailedList.AddRange(_failedFiles);

                // Sends on the caller's thread, and the list is not cleared here; only a Fine
                // completion clears it, so repeated calls resend the same entries.
                SendReport(_failedReportHandler, _tempFailedList);
            }
            catch(Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception while sending failed files report: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a file to the collection
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="state"></param>
        /// <param name="flags"></param>
        public void AddFile(string filePath, FilesReportHelper.FileState state, FileFlags.FlagsNumbers flags)
        {
            // The UTC time of this call is the date that the newest-first sorting and truncation
            // use.
            FilesReportHelper.ReportFileInfo tempFile = new FilesReportHelper.ReportFileInfo
                                                        {
                                                            BackupDate = (DateTime.UtcNow),
                                                            FilePath = filePath,
                                                            State = state,
                                                            StoreType = GetStorageType(flags)
                                                        };

            if(state == FilesReportHelper.FileState.Success)
            {
                lock(_backedupFiles)
                {
                    _backedupFiles.Enqueue(tempFile);

                    // Caps the queue: the 1001st entry pushes out the oldest one.
                    if(_backedupFiles.Count > QueueCount)
                    {
                        _backedupFiles.Dequeue();
                    }

                    // Counts every success, including entries trimmed from the queue.
                    Interlocked.Increment(ref _backedupFilesCount);
                }

                //prune from failed list if exists
                lock(_failedFiles)
                {
                    // Matching is case-insensitive, and only the first matching entry is removed.
                    // The break is required because changing the list invalidates the foreach
                    // enumerator.
                    foreach(FilesReportHelper.ReportFileInfo _info in _failedFiles)
                    {
                        if(string.Compare(_info.FilePath, filePath, true) == 0)
                        {
                            _failedFiles.Remove(_info);
                            _failedFiles.Sort(new FilesReportHelper.ReportFileInfoDateDescendingComparer());
                            break;
                        }
                    }
                }
            }
            else
            {
                lock(_failedFiles)
                {
                    // There is no duplicate check, so a path that fails repeatedly appears once
                    // per failure.
                    _failedFiles.Add(tempFile);
                    _failedFiles.Sort(new FilesReportHelper.ReportFileInfoDateDescendingComparer());
                    Interlocked.Increment(ref _failedFilesCount);
                }
            }
        }

        /// <summary>
        /// Get count of backed up files
        /// </summary>
        /// <returns></returns>
        public int GetBackedupCount(bool clearCount = false)
        {
            int tempInt = 0;

            // The value read before any reset is what gets returned.
            tempInt = _backedupFilesCount;

            if(clearCount)
            {
                Interlocked.Exchange(ref _backedupFilesCount, 0);
            }

            return tempInt;
        }

        /// <summary>
        /// Abort File Report timers and requests
        /// </summary>
        public void AbortFilesReporter()
        {
            // Stops the timer, then the send thread; both lists and counters stay as they are.
            StopReportTimer();
            AbortRequestThread();
        }

        #endregion
    }
}
