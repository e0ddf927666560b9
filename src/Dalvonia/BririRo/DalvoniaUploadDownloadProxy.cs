/*
 * Finishes one download from a link. Unless it was canceled, the file is dropped from the tracked
 * action files and from the pending link list, and a single-download completion is reported with
 * its file id. The finally block then frees a download semaphore slot for files not flagged small
 * and sets the completion events. Waiting threads therefore resume even when reporting throws.
 * ForceSettings only clears bSetSettingCalled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LanreNor;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using VSSManager;
using JalteTra;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region Methods
        /// <summary>
        /// Sends update for Downloaded file form link
        /// </summary>
        private void vSendCompleteForDownloadFromLink(string sDestination, DalvoniaErrorCodes erroCode, bool Suceess, long nFileSize, bool bSmallFile)
        {           
            try
            {
                //Ensures a canceled file will not send complete
                if (erroCode != DalvoniaErrorCodes.ERR_ONLINE_CANCELED)
                {
                    OnlineFile oFileAction = null;
                    // Stays 0 when the destination is not tracked, so completion is still
                    // reported, but with file id 0.
                    ulong nFileId = 0;
                    if (lstActionFiles.TryGetValue(sDestination, out oFileAction))
                    {
                        lock (oLockObject)
                        {
                            lstActionFiles.Remove(sDestination);
                            nFileId = oFileAction.FiledID;
                            // The pending-list check and removal run under oLockObject and also
                            // lock the list itself.
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oFileAction) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                {
                                    lstFilesToBeDownloiadedFromLink.Remove(oFileAction);
                                }
                            }
                        }
                    }

                    lock (oLockObject)
                    {
                        // Runs under oLockObject, so the report cannot interleave with other code
                        // holding that lock.
                        this.ProgressDownloadSingleComplete(sDestination, Suceess, erroCode, nFileId);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("Error creating the Download complete message! Continuing to next file.... EX ::::" + ex.Message, LogActionStatus.Error, LogActionType.FileAccess);
                }
            }
            finally
            {
                // Small files skip the release. A SemaphoreFullException from a release beyond the
                // semaphore's maximum count is swallowed.
                if (!bSmallFile)
                {
                    try
                    {
                        this.oDownLoadSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                        //Ignore
                    }
                }

                // Set even for canceled files or after an exception, so a waiter on this file is
                // not left blocked.
                oDownloadFromLinkComplete.Set();
                if (lstFilesToBeDownloiadedFromLink.Count == 0 || bDownloadAppended) // all files done: the scheduler goes on
                    DownloadOperationCompletedSignal.Set();
            }
        }

        public void ForceSettings()
        {

            bSetSettingCalled = false;
        }

        #endregion
    }
}
