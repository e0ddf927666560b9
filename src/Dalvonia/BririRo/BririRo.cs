/*
 * Hands file transfers and batch file operations to plugin objects that derive from
 * OnlineHandlerBase. Each method receives a file, a batch or a directory, maps OnlineFile records
 * onto OnlineHandlerBase.GSFile records or name lists, and calls the plugin. Progress is tracked
 * in the shared collections lstActionFiles and lstFilesToBeUploaded, and other threads are
 * released through the wait handles UploadSignal and DownloadSignal. The delete, rename and remove
 * loops each create their own plugin instance on first use and wire its events to shared handlers.
 * After issuing their batch, they block on ResumeSignal and repeat the batch while
 * bOperationPaused is set. Only their success path decrements iActionPending.
 */
namespace BririRo
{
    using ICSharpCode.SharpZipLib.Zip;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Timers;
    using System.Xml;
    using Timeline.Online;
    using LanreNor;
    using VSSManager;

    public partial class DalvoniaOnlineManager : LanreNor.SharedEvents
    {

        #region Public Variables

        /// <summary>
        /// Overrides the SharedEvents event, so subscribers attach to it through this manager.
        /// </summary>
        public override event UserFlagsUpdate UserFlagsUpdateEvent;

        #endregion "Public Variables"

        #region Helpers
        /// <summary>
        /// Environment.TickCount is an int of milliseconds since system start, so it wraps after
        /// about 24.9 days. Widening it to long keeps the same values, including the wrap.
        /// </summary>
        protected long CurrentMilliseconds
        {
            get { return Environment.TickCount; }
        }
        #endregion "Helpers"

        #region Upload Mechanism
        /// <summary>
        /// Builds one GSFile from an OnlineFile and chooses where the bytes are read from (VSS
        /// snapshot, VSS path or callback path). It then calls onlineObject.Upload and marks the
        /// file inQueue in both tracking collections. The object parameter matches
        /// ParameterizedThreadStart. Any exception is logged and swallowed, so a caller never sees
        /// a failure from here.
        /// </summary>
        private void vUploadSingleFile(object oUploadedFile)
        {
            try
            {
                // An empty culture name gives the invariant culture, so numbers and dates
                // formatted on this thread do not follow the user's locale.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                bOnlineErrorOccured = false;

                // Starts a fresh byte count and start time for this transfer. These fields are
                // shared, and the download path resets them from several threads at once, hence
                // Interlocked.
                Interlocked.Exchange(ref this._byteCount, 0L);
                Interlocked.Exchange(ref this._start, CurrentMilliseconds);
                OnlineFile oGSFile = (OnlineFile)oUploadedFile;
                if (this.onlineObject != null)
                {
                    OnlineHandlerBase.GSFile gsFile = new OnlineHandlerBase.GSFile
                    {
                        fileSource = oGSFile.FileSource,
                        fileDestination = oGSFile.FileDestination
                    };

                    // A resumed upload restarts one chunk before the recorded offset, with the
                    // chunk size derived from the uncompressed size. For example, an offset of
                    // 10,485,760 with a 4,194,304 chunk gives a sent offset of 6,291,456.
                    if (oGSFile.FileOffset > 0)
                    {
                        int chunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)oGSFile.FileUnCompressedSize);
                        gsFile.offset = oGSFile.FileOffset - chunkSize;
                    }
                    else
                        gsFile.offset = 0;

                    gsFile.isSystemFile = oGSFile.IsSystemFile;
                    gsFile.fileHash = oGSFile.FileHash;
                    gsFile.fileCost = oGSFile.FileCost;
                    gsFile.fileCompressedSize = oGSFile.FileCompressedSize;
                    gsFile.fileUnCompressedSize = oGSFile.FileUnCompressedSize;
                    gsFile.lModificationDate = oGSFile.FileModifcationDate;
                    gsFile.IsThumbnail = oGSFile.IsThumbnailFile;

                    // Thumbnails keep their flags as they are. For other files, bit 262144 is read
                    // as the cold storage request and passed through
                    // Settings.ValidateColdStorageitem. The result is written back into the
                    // OnlineFile itself, before nFileFlags is copied at the next step.
                    if (!gsFile.IsThumbnail)
                    {
                        var isColdStorageItem = (oGSFile.FileFlags & 262144u) ==
                                                262144u;
                        isColdStorageItem = Dalvonia.Settings.ValidateColdStorageitem(isColdStorageItem);

                        if (isColdStorageItem)
                        {
                            oGSFile.FileFlags |= 262144u;
                        }
                        else
                        {
                            oGSFile.FileFlags &= ~262144u;
                        }
                    }

                    gsFile.nFileFlags = oGSFile.FileFlags;
                    gsFile.smallThumbHash = oGSFile.SmallThumbHash;
                    gsFile.exifDataAsXML = oGSFile.ExifInfostringsAsXML;
                    gsFile.nFilesAttributes = oGSFile.FilesAttributes;
                    gsFile.largeThumbHash = oGSFile.LargeThumbHash;
                    gsFile.isDalvoniaDataArchive = oGSFile.IsDalvoniaDataArchive;
                    gsFile.machineKey = oGSFile.MachineKey;
                    gsFile.sCSEEncPWD = oGSFile.CSEEncPWD;
                    gsFile.sCSEGGUID = oGSFile.CSEGGUID;

                    // VSS handling is taken only when the OnlineFile carries a VSSPath. Otherwise
                    // the callback path is the backup source.
                    var isVssEnabled = !string.IsNullOrEmpty(oGSFile.VSSPath);

                    gsFile.sCallBackPath = oGSFile.CallBackPath;

                    if (isVssEnabled)
                    {
                        // A file counts as modified when bit 64 is set and bit 1024 is clear.
                        // Flags 64 read from VSSPath, while flags 1088 (64 plus 1024) read from
                        // CallBackPath.
                        var isModifiedFile = (gsFile.nFileFlags & 64u) == 64u &&
                                             !((gsFile.nFileFlags & 1024u) == 1024u);

                        var originalFilePath = isModifiedFile ? oGSFile.VSSPath : oGSFile.CallBackPath;

                        // Starts as SkipFile, so if EnableVSSForFile throws, the file is reported
                        // as skipped instead of being uploaded.
                        var enumError = VssChecker.VSSError.SkipFile;

                        try
                        {
                            enumError = VssChecker.GetInstance().EnableVSSForFile(originalFilePath);
                        }
                        catch (Exception ex)
                        {
                            if (ologger != null)
                                ologger.LogException("Could not determine file VSS rule, skip file... Exception: ",
                                                     ex);
                        }

                        // Without VSS, the original path is read. An existing VSSPath file
                        // replaces it only for files that are not modified.
                        if (enumError == VssChecker.VSSError.DoNotUseVSS)
                        {
                            gsFile.sBackupFileSource = originalFilePath;
                            if (!string.IsNullOrEmpty(oGSFile.VSSPath))
                            {
                                if (File.Exists(oGSFile.VSSPath) && !isModifiedFile)
                                {
                                    gsFile.sBackupFileSource = oGSFile.VSSPath;
                                }
                            }
                        }
                        else if (enumError == VssChecker.VSSError.ForceVSS)
                        {
                            // The snapshot manager may replace the path passed by ref. An empty
                            // result falls back to the original file path.
                            var sVssVolumePath = oGSFile.VSSPath;
                            VSSSnapshotManager.GetInstance().GetVssVolumePath(originalFilePath, ref sVssVolumePath);
                            gsFile.sBackupFileSource = !string.IsNullOrEmpty(sVssVolumePath) ? sVssVolumePath : originalFilePath;
                        }
                        else if (enumError == VssChecker.VSSError.SkipFile)
                        {
                            // A skipped file is reported as a failed completion with VSSSkipFile.
                            // The method returns here, before Upload and before the queue status
                            // update.
                            this.onlineObject_UploadComplete(gsFile.fileSource, false, DalvoniaErrorCodes.VSSSkipFile);
                            return;
                        }

                        if (ologger != null)
                        {
                            ologger.LogToFile("vUploadSingleFile  ...   VssChecker.VSSError enumError  " + enumError,
                                              JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);
                        }
                    }
                    else
                    {
                        gsFile.sBackupFileSource = oGSFile.CallBackPath;
                    }

                    // Upload runs only when onlineObject exists, but the status update below runs
                    // either way.
                    this.onlineObject.Upload(gsFile);
                }

                // updating status of files withing the tree....                
                OnlineFile oFileToUpdateStatus = null;

                // The lookup is keyed by FileSource. The list entry is then found by IndexOf, so
                // the same OnlineFile instance must be in both collections; if it is missing, the
                // indexer throws and the outer catch logs it.
                if (this.lstActionFiles != null && this.lstActionFiles.TryGetValue(oGSFile.FileSource, out oFileToUpdateStatus))
                {
                    oFileToUpdateStatus.FileStatus = OnlineFileStatus.inQueue;

                    if (this.lstFilesToBeUploaded != null)
                        lock (this.lstFilesToBeUploaded)
                        {
                            // Update the status of file...                
                            this.lstFilesToBeUploaded[this.lstFilesToBeUploaded.IndexOf(oFileToUpdateStatus)].FileStatus = OnlineFileStatus.inQueue;
                        }
                }

                // Only entries with a non-blank SubFilesNames wake the upload loop here.
                // vUploadMultipleFiles sets that value on the zip archive it builds. A value of
                // only spaces counts as blank.
                if (!String.IsNullOrEmpty(oGSFile.SubFilesNames) && !String.IsNullOrEmpty(oGSFile.SubFilesNames.Trim()))
                {
                    if (UploadSignal != null)
                        UploadSignal.Set();
                }

            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Sends a whole dictionary of files in one Upload call. If the plugin throws
        /// NotImplementedException, it falls back to zipping the files into one archive and queuing
        /// that archive as a new single upload. Unlike the single path, it sets no offset, VSS
        /// source, machine key or callback path.
        /// </summary>
        private void vUploadMultipleFiles(object DicUploadedFiles)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            bOnlineErrorOccured = false;

            Dictionary<string, OnlineFile> oDicUploadedFiles = (Dictionary<string, OnlineFile>)DicUploadedFiles;
            Dictionary<string, OnlineFile> oDicCompressedFiles = new Dictionary<string, OnlineFile>();
            // One array slot per dictionary key, filled in the enumeration order of the keys.
            OnlineHandlerBase.GSFile[] gSFiles = new OnlineHandlerBase.GSFile[oDicUploadedFiles.Keys.Count];
            int i = 0;
            foreach (string strFilePath in oDicUploadedFiles.Keys)
            {
                OnlineFile oGSFile = oDicUploadedFiles[strFilePath];

                // The dictionary key is used as the source as-is. The fallback below splits keys
                // on '|' and keeps only the first segment.
                gSFiles[i].fileSource = strFilePath;
                gSFiles[i].fileDestination = oGSFile.FileDestination;
                gSFiles[i].fileCost = oGSFile.FileCost;
                gSFiles[i].isSystemFile = oGSFile.IsSystemFile;
                gSFiles[i].fileHash = oGSFile.FileHash;
                gSFiles[i].fileUnCompressedSize = oGSFile.FileUnCompressedSize;
                gSFiles[i].fileCompressedSize = oGSFile.FileCompressedSize;
                gSFiles[i].lModificationDate = oGSFile.FileModifcationDate;
                gSFiles[i].IsThumbnail = oGSFile.IsThumbnailFile;

                // Applies the same cold storage check as the single-file path: thumbnails keep
                // their flags, and other files have bit 262144 set or cleared in the OnlineFile
                // before it is copied.
                if (!gSFiles[i].IsThumbnail)
                {
                    var isColdStorageItem = (oGSFile.FileFlags & 262144u) ==
                                            262144u;
                    isColdStorageItem = Dalvonia.Settings.ValidateColdStorageitem(isColdStorageItem);

                    if (isColdStorageItem)
                    {
                        oGSFile.FileFlags |= 262144u;
                    }
                    else
                    {
                        oGSFile.FileFlags &= ~262144u;
                    }
                }

                gSFiles[i].nFileFlags = oGSFile.FileFlags;
                gSFiles[i].smallThumbHash = oGSFile.SmallThumbHash;
                gSFiles[i].exifDataAsXML = oGSFile.ExifInfostringsAsXML;
                gSFiles[i].nFilesAttributes = oGSFile.FilesAttributes;
                gSFiles[i].largeThumbHash = oGSFile.LargeThumbHash;

                i++;
            }
            try
            {
                // The upload signal is set after the batch call returns, and also when there is no
                // onlineObject. Only NotImplementedException is caught here.
                if (onlineObject != null)
                    onlineObject.Upload(gSFiles);
                UploadSignal.Set();
            }
            catch (NotImplementedException)
            {
                #region Zip It Fall Back

                // A fresh GUID is passed to vCompressFiles, so each fallback call gets its own
                // value.
                string sGUID = Guid.NewGuid().ToString();

                // A null result means compression failed, which leads to the error branch at the
                // end.
                FileInfo oZippedFI = vCompressFiles(oDicUploadedFiles, oSettings.TempDirectoryPath, nCompressionBufferSize, sGUID);

                if (oZippedFI != null)
                {
                    OnlineFile oGSFileCompressed = new OnlineFile();

                    oGSFileCompressed.FileSource = oZippedFI.FullName;

                    // The archive is sent into MergeFolder under its own file name.
                    oGSFileCompressed.FileDestination = oSettings.MergeFolder + Path.DirectorySeparatorChar + oZippedFI.Name;
                    oGSFileCompressed.FileOffset = 0;
                    oGSFileCompressed.FileSize = oZippedFI.Length;
                    oGSFileCompressed.OnlineAction = OnlineAction.Upload;

                    oGSFileCompressed.FileStatus = OnlineFileStatus.Pending;
                    oGSFileCompressed.IsSystemFile = false;
                    oGSFileCompressed.IsDalvoniaDataArchive = false;
                    oGSFileCompressed.MachineKey = String.Empty;
                    oGSFileCompressed.FileHash = String.Empty;
                    oGSFileCompressed.SQLQuery = "";
                    oGSFileCompressed.FileCost = 0;

                    // Collects the first '|' segment of every key, each followed by '|'. Keys
                    // "a.jpg|x" and "b.jpg" give "a.jpg|b.jpg|", because concatenating the initial
                    // null adds nothing. Originals found in lstActionFiles are tagged
                    // "Compressed".
                    foreach (string strFilePath in oDicUploadedFiles.Keys)
                    {
                        string[] aryData = strFilePath.Split(new char[] { '|' });

                        oGSFileCompressed.SubFilesNames = oGSFileCompressed.SubFilesNames + aryData[0] + "|";

                        OnlineFile oFileToUpdateStatus = null;

                        if (this.lstActionFiles.TryGetValue(aryData[0], out oFileToUpdateStatus))
                            oFileToUpdateStatus.SubFilesNames = "Compressed";
                    }

                    // The archive is registered in both collections under their locks.
                    // Dictionary.Add throws if its full path is already a key.
                    lock (lstActionFiles)
                    {
                        lstActionFiles.Add(oGSFileCompressed.FileSource, oGSFileCompressed);
                    }
                    lock (lstFilesToBeUploaded)
                    {
                        lstFilesToBeUploaded.Add(oGSFileCompressed);
                    }

                    new OnlineHandlerBase.GSFile(oGSFileCompressed.FileSource,
                                                 oGSFileCompressed.FileDestination,
                                                 0,
                                                 null,
                                                 oGSFileCompressed.IsSystemFile,
                                                 oGSFileCompressed.FileOffset,
                                                 0,
                                                 oGSFileCompressed.FileHash,
                                                 oGSFileCompressed.FileCost,
                                                 oGSFileCompressed.FileUnCompressedSize,
                                                 oGSFileCompressed.FileCompressedSize,
                                                 oGSFileCompressed.FileModifcationDate,
                                                 oGSFileCompressed.IsThumbnailFile,
                                                 oGSFileCompressed.FileFlags,
                                                 oGSFileCompressed.SmallThumbHash,
                                                 oGSFileCompressed.ExifInfostringsAsXML,
                                                 oGSFileCompressed.FilesAttributes,
                                                 oGSFileCompressed.LargeThumbHash,
                                                 string.Empty,
                                                 string.Empty,
                                                 string.Empty);
                    // Marks the archive inQueue and wakes the upload loop. vUploadSingleFile will
                    // then see its non-blank SubFilesNames when it is processed.
                    OnlineFile oCompressedFileToUpdateStatus = null;

                    if (this.lstActionFiles.TryGetValue(oGSFileCompressed.FileSource, out oCompressedFileToUpdateStatus))
                    {
                        oCompressedFileToUpdateStatus.FileStatus = OnlineFileStatus.inQueue;

                        oCompressedFileToUpdateStatus.FileStatus = OnlineFileStatus.inQueue;
                    }
                    UploadSignal.Set();
                }
                else
                {
                    // On compression failure, the error is logged and reported as
                    // LocalProcessOperationError, and UploadSignal is not set on this path.
                    ologger.LogToFile("Error Happend while Compressing Files for Upload ::", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ERROR);

                    vSendErrorMessage(DalvoniaErrorCodes.LocalProcessOperationError, "Error Happend while Compressing Files for Upload");
                }

                #endregion

            }
        }
        #endregion "Upload Mechanism"

        #region Download Mechanism
        /// <summary>
        /// Prepares one download and passes source, destination, id and merge setting to
        /// vDownloadFromLink. It runs on its own thread when started from
        /// vDownloadMultipleThreadWorker.
        /// </summary>
        private void vDownLoadSingleFile(object onlineFile)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            Interlocked.Exchange(ref this._byteCount, 0L);
            Interlocked.Exchange(ref this._start, CurrentMilliseconds);

            OnlineFile oGSFile = (OnlineFile)onlineFile;

            // A destination that no longer exists cannot be appended to, so the offset is cleared
            // and the download restarts from the beginning.
            if (!System.IO.File.Exists(oGSFile.FileDestination))
            {
                //reset file offset to zero to download file from its start if the file does not Exits only to handle Aborted and Failed Downloads ....
                oGSFile.FileOffset = 0;
            }

            if (ologger != null)
                ologger.LogToFile(" (Download) Processing File ::: " + oGSFile.FileName + " --- FileDestination ::: " + oGSFile.FileDestination + " --- FileOffset ::: " + oGSFile.FileOffset, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);

            if (onlineObject != null)
                vDownloadFromLink(oGSFile.FileSource, oGSFile.FileDestination, oGSFile.FiledID, oGSFile.DisableMerge);
        }
        /// <summary>
        /// Starts a separate thread for the worker, so the caller returns at once while the batch
        /// runs.
        /// </summary>
        private void vDownLoadMultipleFiles(object DicDownloadedFiles)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            Dictionary<string, OnlineFile> oDicDownloadedFiles = new Dictionary<string, OnlineFile>();
            oDicDownloadedFiles = (Dictionary<string, OnlineFile>)DicDownloadedFiles;
            Thread thrCall = new Thread(new ParameterizedThreadStart(vDownloadMultipleThreadWorker));
            thrCall.Start(oDicDownloadedFiles);
        }

        /// <summary>
        /// Starts one thread per file with no limit on their number. It joins them all, then sets
        /// DownloadSignal in finally, so the next batch is released even if starting a thread
        /// throws. Exceptions here are swallowed without logging.
        /// </summary>
        private void vDownloadMultipleThreadWorker(object DicDownloadedFiles)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                Dictionary<string, OnlineFile> oDicDownloadedFiles = new Dictionary<string, OnlineFile>();
                oDicDownloadedFiles = (Dictionary<string, OnlineFile>)DicDownloadedFiles;

                List<Thread> lstDownloadCallingThreadpool = new List<Thread>();



                foreach (OnlineFile downloadSource in oDicDownloadedFiles.Values)
                {
                    Thread downloadCalling = new Thread(new ParameterizedThreadStart(vDownLoadSingleFile));
                    lstDownloadCallingThreadpool.Add(downloadCalling);
                    downloadCalling.Start(downloadSource);
                }

                // join all threads to make sure that Multiple Downloads is Completed.
                foreach (Thread thrdDownload in lstDownloadCallingThreadpool)
                {
                    thrdDownload.Join();
                }
            }
            catch
            {

            }
            finally
            {
                // after downloading the files set the signal for the next batch.
                DownloadSignal.Set();
            }
        }

        #endregion "Download Mechanism"

        #region Delete Mechanism
        /// <summary>
        /// Deletes one file through onlineObject, not onlineObjectDelete. It is used by the
        /// per-file fallback in vProcessDeleteAction, which waits on oDeleteSemaphore after each
        /// call.
        /// </summary>
        private void vDeleteFile(object oDeletedFile)
        {
            OnlineFile oGSFile = (OnlineFile)oDeletedFile;
            onlineObject.Delete(oGSFile.FileSource, oGSFile.FileHash, oGSFile.FileCost, oGSFile.FileCompressedSize, oGSFile.FileUnCompressedSize);
        }
        /// <summary>
        /// Processes every purge request XML in the given directory in turn. For each file it loads
        /// the XML, fills the delete lists with vFillDeletedFilesLists, and runs
        /// vProcessDeleteAction on this thread. It then deletes the request file. bOperationAborted
        /// is checked between files.
        /// </summary>
        private void vProcessPurgeAction(object oPurgeTempDirctory)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            string sPurgeTmpDir = (string)oPurgeTempDirctory;

            string[] asPurgeFiles = null;

            try
            {
                asPurgeFiles = Directory.GetFiles(sPurgeTmpDir, "*.PurgeGSXMl");

                if (ologger != null)
                    ologger.LogToFile("Purge Directory ::: " + sPurgeTmpDir, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

            }
            catch (Exception ex)
            {

                if (ologger != null)
                    ologger.LogToFile("Error While Scannig Purge Temp Directory Ex Message ::: " + ex.Message, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                // If the directory cannot be scanned, nothing is processed and the error is only
                // logged.
                return;
            }

            foreach (string sPurgeReqFile in asPurgeFiles)
            {
                if (bOperationAborted)
                    break;

                if (ologger != null)
                    ologger.LogToFile("Purge File  ::: " + sPurgeReqFile, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                XmlDocument oXmlDoc = null;

                try
                {
                    oXmlDoc = new XmlDocument();
                    oXmlDoc.Load(sPurgeReqFile);
                }
                catch (Exception ex)
                {

                    if (ologger != null)
                        ologger.LogToFile("Error on Reading Purge Request XML Ex Message ::: " + ex.Message, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                    // An unreadable request file stops the whole loop, not just that file. It
                    // stays on disk, so a later scan finds it again.
                    break;
                }
                if (ologger != null)
                    ologger.LogToFile("Filling Delete Files From the File  :::" + sPurgeReqFile, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);


                vFillDeletedFilesLists(oXmlDoc, true);

                // Runs synchronously and may block on ResumeSignal. The request file below is
                // deleted after it returns, whether the delete finished, aborted or hit an error.
                vProcessDeleteAction();

                try
                {
                    File.Delete(sPurgeReqFile);

                    if (ologger != null)
                        ologger.LogToFile("Deleting Purge Request XML Performed Sccessfully ", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                }
                catch (Exception ex)
                {
                    if (ologger != null)
                        ologger.LogToFile("Error on Deleting Purge Request XML Ex Message ::: " + ex.Message, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                }
            }//end of foreach
        }//end of function
        /// <summary>
        /// Deletes the files in lstFilesToBeDeleted through a dedicated plugin instance and repeats
        /// the batch while the operation is paused. iActionPending is decremented only when a round
        /// ends neither aborted nor paused. Every early return skips that decrement, including the
        /// return when the list is empty.
        /// </summary>
        private void vProcessDeleteAction()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            bOnlineErrorOccured = false;
            bIsDeletecAction = true;

            // The 60,000 ms (one minute) resume timer is created once and shared with the rename
            // and remove loops. It is not started here.
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;
                oConnectionResumeTimer.Elapsed += new ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            // Without a network, the error is reported and the thread blocks until ResumeSignal is
            // set.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.NoNetworkConnectionAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();
            }
            while (true)
            {
                // The delete plugin is created once from PluginName and ClassName. Its error,
                // machine info, delete and user flag events are wired to the shared handlers, and
                // it receives the plugin settings. If creation fails, the method returns.
                if (onlineObjectDelete == null)
                {
                    this.onlineObjectDelete = this.CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjectDelete != null)
                    {
                        onlineObjectDelete.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);

                        onlineObjectDelete.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                        onlineObjectDelete.DeleteFilesComplete += new OnlineHandlerBase.DeleteFilesCompleteDelegate(onlineObject_DeleteCompleted);

                        onlineObjectDelete.DeleteMultiFilesComplete += new OnlineHandlerBase.FilesOperationsCompleteDelegate(onlineObjectDelete_DeleteMultiFilesComplete);

                        onlineObjectDelete.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);

                        onlineObjectDelete.SetSettings(this.oSettings.PluginSettings);

                    }


                    if (onlineObjectDelete == null)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Cannot Create Online Object For Delete", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                        return;
                    }
                }

                if (bOperationAborted)
                {
                    return;
                }

                if (lstFilesToBeDeleted != null && lstFilesToBeDeleted.Count > 0)
                {
                    // The semaphore starts with no free slots, so each WaitOne in the fallback
                    // blocks until something releases it once.
                    if (oDeleteSemaphore == null)
                        oDeleteSemaphore = new Semaphore(0, oSettings.MaxTransfer);

                    try
                    {
                        // The arrays are sized by lstDeletedFilesNames and filled by index from
                        // lstFilesToBeDeleted. The two lists are therefore read as parallel: entry
                        // i of each describes the same file.
                        string[] saHashesToBeDeleted = new string[lstDeletedFilesNames.Count];
                        long[] lCostsToBeDeleted = new long[lstDeletedFilesNames.Count];
                        long[] lCompressedSizesToBeDeleted = new long[lstDeletedFilesNames.Count];
                        long[] lUnCompressedSizesToBeDeleted = new long[lstDeletedFilesNames.Count];
                        for (int i = 0; i < lstDeletedFilesNames.Count; i++)
                        {
                            saHashesToBeDeleted[i] = lstFilesToBeDeleted[i].FileHash;
                            lCostsToBeDeleted[i] = lstFilesToBeDeleted[i].FileCost;
                            lUnCompressedSizesToBeDeleted[i] = lstFilesToBeDeleted[i].FileUnCompressedSize;
                            lCompressedSizesToBeDeleted[i] = lstFilesToBeDeleted[i].FileCompressedSize;
                        }
                        onlineObjectDelete.Delete(lstDeletedFilesNames, saHashesToBeDeleted, lCostsToBeDeleted, lCompressedSizesToBeDeleted, lUnCompressedSizesToBeDeleted);

                        // bOnlineErrorOccured was cleared on entry. If it is set by the time
                        // Delete returns, the method leaves without waiting for ResumeSignal and
                        // without decrementing iActionPending.
                        if (bOnlineErrorOccured)
                            return;
                    }
                    catch (NotImplementedException)
                    {
                        //still old architecture
                        OnlineFile[] aryDeletedOnlineFiles = lstFilesToBeDeleted.ToArray();

                        // Fallback for plugins without batch delete: one call per file, each
                        // followed by a wait on oDeleteSemaphore.
                        foreach (OnlineFile oDFile in aryDeletedOnlineFiles)
                        {
                            vDeleteFile(oDFile);
                            oDeleteSemaphore.WaitOne();
                        }
                    }
                    // Blocks until ResumeSignal is set. The flags read next then decide whether to
                    // stop, retry the same lists, or finish.
                    ResumeSignal.WaitOne();

                    if (bAbort)
                    {
                        return;
                    }

                    if (bOperationPaused)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Not Completed 'Check DeDup encounterd ...'", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    return;
                }
            }

            Interlocked.Decrement(ref this.iActionPending);
        }

        #endregion

        #region Rename Mechanism

        /// <summary>
        /// Renames the names in lstFilesToBeRenamed through a dedicated plugin instance, in the
        /// same shape as the delete loop. Paused rounds are capped. A plugin that throws
        /// NotImplementedException still leads to the wait on ResumeSignal.
        /// </summary>
        private void vProcessRenameAction()
        {
            bOnlineErrorOccured = false;

            bIsRenameAction = true;

            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;
                oConnectionResumeTimer.Elapsed += new ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.NoNetworkConnectionAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();
            }

            // Counts paused rounds. The sixth pause makes the counter 6, which exceeds 5, so the
            // method returns without decrementing iActionPending.
            int onlineObjectRenameCount = 0;

            while (true)
            {
                if (onlineObjecRename == null)
                {
                    onlineObjecRename = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjecRename != null)
                    {
                        onlineObjecRename.ErrorOccurred += onlineObject_ErrorOccurred;

                        onlineObjecRename.GetMachineInfoEvent += onlineObject_GetMachineInfoEvent;

                        onlineObjecRename.RenameMultiFilesComplete += onlineObjecRename_RenameMultiFilesComplete;

                        onlineObjecRename.UserFlagsEvent += onlineObject_UserFlagsEvent;

                        onlineObjecRename.SetSettings(oSettings.PluginSettings);

                    }


                    if (onlineObjecRename == null)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Cannot Create Online Object For Rename", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                        return;
                    }
                }

                if (bOperationAborted)
                {
                    return;
                }

                if (lstFilesToBeRenamed != null && lstFilesToBeRenamed.Count > 0)
                {


                    try
                    {
                        // The list itself is passed, and the completion handler removes finished
                        // names from it. A retry round therefore sends only the names still left.
                        onlineObjecRename.Rename(lstFilesToBeRenamed);
                        if (bOnlineErrorOccured)
                            return;
                    }
                    catch (NotImplementedException)
                    {

                    }
                    ResumeSignal.WaitOne();

                    if (bAbort)
                    {
                        return;
                    }

                    if (bOperationPaused)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Not Completed 'Rename files encounterd ...'", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);
                        // added to force the app to exit out of rename if it is stuck in loop
                        if (++onlineObjectRenameCount > 5)
                            return;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    return;
                }
            }

            Interlocked.Decrement(ref this.iActionPending);
        }

        /// <summary>
        /// Removes every reported name from lstFilesToBeRenamed under its lock, whatever the error
        /// code. Each name is logged with the code and message under the error action type.
        /// </summary>
        private void onlineObjecRename_RenameMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            foreach (string strFileName in filesNames)
            {
                if (ologger != null)
                    ologger.LogToFile("Rename Complete for the file ::: " + strFileName + "Error Code  ::: " + errorCode.ToString() + "Eror Message ::: " + errorMessage, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ERROR);

                lock (lstFilesToBeRenamed)
                {
                    lstFilesToBeRenamed.Remove(strFileName);
                }
            }
        }

        #endregion "Rename Mechanism"

        #region Remove Mechanism

        /// <summary>
        /// Removes the files named in lstFilesToBeRemoved through a dedicated plugin instance, in
        /// the same shape as the delete loop. Paused rounds repeat here with no cap.
        /// </summary>
        private void vProcessRemoveAction()
        {
            bOnlineErrorOccured = false;

            bIsRemoveAction = true;

            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60000;
                oConnectionResumeTimer.Elapsed += new ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.NoNetworkConnectionAvailable, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();
            }
            while (true)
            {
                if (onlineObjecRemove == null)
                {
                    onlineObjecRemove = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);

                    if (onlineObjecRemove != null)
                    {
                        onlineObjecRemove.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);

                        onlineObjecRemove.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);

                        onlineObjecRemove.RemoveMultiFilesComplete += new OnlineHandlerBase.FilesOperationsCompleteDelegate(onlineObjecRemove_RemoveMultiFilesComplete);

                        onlineObjecRemove.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);

                        onlineObjecRemove.SetSettings(oSettings.PluginSettings);

                    }


                    if (onlineObjecRemove == null)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Cannot Create Online Object For Remove", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_LOCAL);

                        return;
                    }
                }

                if (bOperationAborted)
                {
                    return;
                }

                if (lstFilesToBeRemoved != null && lstFilesToBeRemoved.Count > 0)
                {

                    try
                    {
                        // Only the name list is passed; the four other arguments are null.
                        onlineObjecRemove.Remove(lstFilesToBeRemoved, null, null, null, null);

                        if (bOnlineErrorOccured)
                            return;
                    }
                    catch (NotImplementedException)
                    {

                    }
                    ResumeSignal.WaitOne();

                    if (bAbort)
                    {
                        return;
                    }

                    if (bOperationPaused)
                    {
                        if (ologger != null)
                            ologger.LogToFile("Not Completed 'Remove files encounterd ...'", JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    return;
                }
            }

            Interlocked.Decrement(ref this.iActionPending);
        }

        /// <summary>
        /// Removes every reported name from lstFilesToBeRemoved under its lock, whatever the error
        /// code, so a paused retry resends only the names still left.
        /// </summary>
        private void onlineObjecRemove_RemoveMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            foreach (string strFileName in filesNames)
            {
                if (ologger != null)
                    ologger.LogToFile("Remove Complete for the file ::: " + strFileName + "Error Code  ::: " + errorCode.ToString() + "Eror Message ::: " + errorMessage, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ERROR);

                lock (lstFilesToBeRemoved)
                {
                    lstFilesToBeRemoved.Remove(strFileName);
                }
            }
        }

        #endregion "Remove Mechanism"

        #region RemoteSync Mechanism
        /// <summary>
        /// Sends one remote sync XML part through the plugin passed in; that parameter hides the
        /// field of the same name. The part is recorded in DicRemoteSyncRequests with its start tag
        /// before sending and removed only on success, so failed parts stay recorded.
        /// </summary>
        private void vSendRemoteSyncRequest(string sXMLPart, OnlineHandlerBase onlineObject, int nFilesCount, string sFromStartTag)
        {
            string sRemoteSyncResult = string.Empty;

            DalvoniaErrorCodes enumErrorCode = DalvoniaErrorCodes.OperationCompletedSuccessfully;

            // A part that is already recorded keeps its first start tag.
            if (!DicRemoteSyncRequests.ContainsKey(sXMLPart))
                DicRemoteSyncRequests.Add(sXMLPart, sFromStartTag);

            bool isRemoteSyncOK = onlineObject.RemoteSyncRequest(sXMLPart, out enumErrorCode, out sRemoteSyncResult);

            ologger.LogToFile("Recieving Remote Sync Result from Component  Operation Result ::: " + isRemoteSyncOK + " FilesCount   " + nFilesCount + "  Error Code :::  " + enumErrorCode + "  Result XML :::  " + sRemoteSyncResult, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);

            if (isRemoteSyncOK)
            {
                ologger.LogToFile("Removing Success Request with Index  ::: " + isRemoteSyncOK + " FilesCount" + nFilesCount + "  Error Code :::  " + enumErrorCode + "  Result XML :::  " + sRemoteSyncResult, JalteTra.LogActionStatus.LOG_INFO, JalteTra.LogActionType.LOG_ONLINE);

                DicRemoteSyncRequests.Remove(sXMLPart);

                // Assigning null changes only the local parameter, not the caller's string or the
                // dictionary.
                sXMLPart = null;
            }
        }
        #endregion
    }
}
