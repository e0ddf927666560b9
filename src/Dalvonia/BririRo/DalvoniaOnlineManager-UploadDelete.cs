/*
 * Handles the callbacks an online transfer object raises for finished uploads, upload progress and
 * finished deletes. Each handler turns its event into XML from the XmlTemplates strings or from
 * xmlDocBuildResponse, and sends it with vSendPipeMessage. The handlers share several pieces of
 * state: the lstActionFiles dictionary keyed by path, the lstFilesToBeUploaded and
 * lstFilesToBeDeleted lists, _uploadProgressTable, and the running byte counter TotalUploadedSize,
 * which the progress handler raises and the complete handlers lower. The upload complete handlers
 * do their cleanup in finally blocks, so the semaphore is released and the calling thread is
 * unregistered even when building the reply throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using LanreNor;
using ChunkSizeCalculator;
using JalteTra;
using BririRo;
using System.Diagnostics;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region OnlineEvents (Upload/Delete) Callback function

        /// <summary>
        /// Handles one upload completion. fileName may be a single path, a '|'-separated list of
        /// paths, or a container entry whose SubFilesNames lists the files it carries. One
        /// UploadFileComplete fragment is built for each entry found in lstActionFiles. The finally
        /// block always sends the wrapped reply and then releases the upload slot.
        /// </summary>
        private void onlineObject_UploadComplete(string fileName, bool succeeded, DalvoniaErrorCodes errorCode)
        {
            //logging
            ologger.LogToFile(" Upload  File Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::  ...  FileName :::--->" + fileName
                             + "Success Flag :: " + succeeded + "Error Code ::" + errorCode, LogActionStatus.Information, LogActionType.FileOnline);
            //end logging
            StringBuilder sbResponse = new StringBuilder();
            // Reused for each name in the plain-list branch, so it is reset at the top of every
            // loop pass.
            OnlineFile oFile = null;
            // Entries from the plain-list branch are gathered here so the finally block removes
            // them only after the pipe message is sent; the container branch removes its entries
            // inline and adds nothing to this list.
            List<OnlineFile> lstProcessedFiles = new List<OnlineFile>();
            try
            {
                // sUploadProgressedFilePath holds a '|'-separated list and only its first entry is
                // compared; for "a.doc|b.doc|" the test is against "a.doc".
                if (sUploadProgressedFilePath.TrimEnd('|').Split('|')[0] == fileName)
                {
                    sUploadProgressedFilePath = string.Empty;
                }

                // Dropping the progress entry means a later progress report under the same name is
                // treated as new, which adds its totalSize to TotalUploadedSize again.
                lock (_uploadProgressTable)
                {
                    _uploadProgressTable.Remove(fileName);
                }

                string sQuery = string.Empty;

                // A container entry is recognised by a non-blank SubFilesNames; because Trim is
                // called, the string must be non-null, otherwise the exception goes to the catch
                // below and only the fragments built so far are sent.
                OnlineFile fileHoldsTheSubFiles = null;
                lstActionFiles.TryGetValue(fileName, out fileHoldsTheSubFiles);
                if (fileHoldsTheSubFiles != null && !string.IsNullOrEmpty(fileHoldsTheSubFiles.SubFilesNames.Trim()))
                {
                    // For example, "x.doc|y.doc|" becomes ["x.doc", "y.doc"]; the trailing
                    // separator is dropped first so no empty name is produced.
                    string[] sCommonSubFilesOfZip = fileHoldsTheSubFiles.SubFilesNames.TrimEnd('|').Split('|');

                    foreach (string sSubFilesNames in sCommonSubFilesOfZip)
                    {
                        OnlineFile fileWitNormalSql = null;
                        // Sub-files that are no longer in lstActionFiles are skipped and produce
                        // no fragment.
                        if (lstActionFiles.TryGetValue(sSubFilesNames, out fileWitNormalSql))
                        {
                            sQuery = fileWitNormalSql.SQLQuery;
                            // oLockObject is taken first and the collection locks inside it; the
                            // finally block and the multi-file handler use the same nesting.
                            lock (oLockObject)
                            {
                                lock (lstActionFiles) { lstActionFiles.Remove(sSubFilesNames); }
                                lock (lstFilesToBeUploaded) { lstFilesToBeUploaded.Remove(fileWitNormalSql); }
                            }

                            // On success the .GSxml side file and the local file are deleted; an
                            // IOException is logged and the loop continues.
                            if (succeeded)
                            {
                                try
                                {
                                    File.Delete(fileWitNormalSql.FileName + ".GSxml");
                                    File.Delete(fileWitNormalSql.FileName);
                                }
                                catch (IOException exxx)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: " + fileWitNormalSql.FileName + "ex Message ::: " + exxx.Message
                                        , LogActionStatus.Failure, LogActionType.FileOnline);
                                }
                            }
                            else
                            {
                                try
                                {
                                    // On failure the side file is renamed to ._GSxml; any
                                    // IOException from the move, such as an existing target, is
                                    // only logged.
                                    File.Move(fileWitNormalSql.FileName + ".GSxml", fileWitNormalSql.FileName + "._GSxml");
                                }
                                catch (IOException exx)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: " + fileWitNormalSql.FileName + "ex Message ::: " + exx.Message
                                        , LogActionStatus.Failure, LogActionType.FileOnline);
                                }
                            }

                            // Stays null when there is no query or the upload failed, so the
                            // template receives an empty SQL part.
                            StringBuilder sbQueryBuilder = null;

                            if (!string.IsNullOrEmpty(sQuery))
                            // Special Handling For thge Query, where i need to put the File Name (PATH after Upload) instead of the Path BEFORE Upload
                            // This is sucuring that Each uploaded files has a Unique file name, thus creting without using GUID with some scenarios like deleting
                            {
                                if (succeeded)
                                {
                                    sbQueryBuilder = new StringBuilder();
                                    // sQuery holds encoded statements joined by
                                    // sUploadQueriesSeperator, with empty pieces dropped. Each
                                    // piece goes through sDecodeFrom64, has "$$RedirectPath$$"
                                    // replaced with FileDestination, goes through sEncodeTo64, and
                                    // is wrapped in an SQL CDATA element, so two pieces give two
                                    // SQL elements.
                                    string[] queries = sQuery.Split(new string[] { sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string singleQuery in queries)
                                    {
                                        string actualQuery = sDecodeFrom64(singleQuery);

                                        actualQuery = actualQuery.Replace("$$RedirectPath$$", fileWitNormalSql.FileDestination);

                                        sbQueryBuilder.Append("<SQL><![CDATA[");
                                        sbQueryBuilder.Append(sEncodeTo64(actualQuery));
                                        sbQueryBuilder.Append("]]></SQL>");

                                    }
                                }
                            }
                            // The fragment carries, in this order: CallBackPath, or the sub-file
                            // name when CallBackPath is empty, passed through sEncodeBase64; the
                            // encoded source; the SQL elements; the success flag; the error code
                            // as an int; the flags; the system-file flag; the size; the
                            // modification date; and the raw name.
                            sbResponse.Append(string.Format(XmlTemplates.UploadFileComplete
                                                            , string.IsNullOrEmpty(fileWitNormalSql.CallBackPath) ? sEncodeBase64(sSubFilesNames) : sEncodeBase64(fileWitNormalSql.CallBackPath)
                                                            , sEncodeBase64(fileWitNormalSql.FileSource)
                                                            , sbQueryBuilder != null ? sbQueryBuilder.ToString() : string.Empty
                                                            , succeeded
                                                            , Convert.ToInt32(errorCode)
                                                            , fileWitNormalSql.FileFlags, fileWitNormalSql.IsSystemFile, fileWitNormalSql.FileSize
                                                            , fileWitNormalSql.FileModifcationDate, sSubFilesNames));
                        }
                    }
                    // After its sub-files are handled, the container entry itself is removed under
                    // oLockObject alone.
                    lock (oLockObject)
                    {
                        lstActionFiles.Remove(fileName);
                        lstFilesToBeUploaded.Remove(fileHoldsTheSubFiles);
                    }
                    // The container's source file is deleted whatever the outcome; an IOException
                    // here ends the try and lands in the catch.
                    File.Delete(fileHoldsTheSubFiles.FileSource);
                }
                else
                {
                    // Plain case: each '|'-separated name is looked up, and names not in
                    // lstActionFiles are skipped without a fragment.
                    string[] filesNames = fileName.TrimEnd('|').Split('|');
                    foreach (string singlefileName in filesNames)
                    {
                        oFile = null;
                        if (lstActionFiles.ContainsKey(singlefileName))
                            oFile = lstActionFiles[singlefileName];

                        if (oFile != null)
                        {
                            lstProcessedFiles.Add(oFile);
                            sQuery = oFile.SQLQuery;

                            // Cancel and connection errors leave the .GSxml side file in place.
                            // Any other failure renames it to ._GSxml, but only if no ._GSxml file
                            // exists yet, and then removes the state files.
                            if (!succeeded && errorCode != DalvoniaErrorCodes.E_UPLOAD_CANCELED && errorCode != DalvoniaErrorCodes.E_UPLOAD_ERRORS_IN_CONNECTION)
                            {
                                if (!File.Exists(oFile.FileName + "._GSxml"))
                                {
                                    try
                                    {
                                        File.Move(oFile.FileName + ".GSxml", oFile.FileName + "._GSxml");
                                        ologger.LogToFile(" Renamig the file  ::: " + oFile.FileName + ".GSxml  to the ._GSXML", LogActionStatus.Information, LogActionType.FileOnline);
                                    }
                                    catch (IOException exx)
                                    {
                                        ologger.LogToFile(" Cannot Move the Files or its GSXML ::: " + oFile.FileName + "ex Message ::: " + exx.Message
                                            , LogActionStatus.Failure, LogActionType.FileOnline);
                                    }
                                }
                                try
                                {
                                    vDeleteStateFilesOnComplete(oFile.FileSource);
                                }
                                catch (Exception ex)
                                {
                                    ologger.LogException("Failed to delete state file for: " + oFile.FileSource);
                                    ologger.LogException("Exception Message: " + ex.Message);
                                }
                            }

                            // Every found entry takes its FileSize back off TotalUploadedSize,
                            // whatever the outcome; this is the counterpart of the addition the
                            // progress handler makes on its first report.
                            Interlocked.Add(ref TotalUploadedSize, -oFile.FileSize);

                            StringBuilder sbQueryBuilder = null;
                            if (!string.IsNullOrEmpty(sQuery))
                            {
                                if (succeeded) // no query when the upload did not succeed
                                {
                                    sbQueryBuilder = new StringBuilder();
                                    string[] queries = sQuery.Split(new string[] { sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string singleQuery in queries)
                                    {
                                        string actualQuery = sDecodeFrom64(singleQuery);

                                        actualQuery = actualQuery.Replace("$$RedirectPath$$", oFile.FileDestination);

                                        sbQueryBuilder.Append("<SQL><![CDATA[");
                                        sbQueryBuilder.Append(sEncodeTo64(actualQuery));
                                        sbQueryBuilder.Append("]]></SQL>");

                                    }
                                }
                            }
                            // A connection error produces no fragment; the state files are removed
                            // instead. The entry is still in lstProcessedFiles, so the finally
                            // block drops it from the lists.
                            if (errorCode != DalvoniaErrorCodes.E_UPLOAD_ERRORS_IN_CONNECTION) // don't log this file as completed if internet connection error.
                            {
                                sbResponse.Append(string.Format(XmlTemplates.UploadFileComplete
                                                        , string.IsNullOrEmpty(oFile.CallBackPath) ? sEncodeBase64(singlefileName) : sEncodeBase64(oFile.CallBackPath)
                                                        , sEncodeBase64(oFile.FileSource)
                                                        , sbQueryBuilder != null ? sbQueryBuilder.ToString() : string.Empty
                                                        , succeeded
                                                        , Convert.ToInt32(errorCode)
                                                        , oFile.FileFlags, oFile.IsSystemFile, oFile.FileSize, oFile.FileModifcationDate, singlefileName));
                            }
                            else
                            {
                                vDeleteStateFilesOnComplete(oFile.FileSource);
                            }
                        }
                    }
                }
                ologger.LogToFile(" End Processing File (File Upload Complete)::: " + fileName + " Upload Status ---"
                    + succeeded + "   list files count :: " + lstFilesToBeUploaded.Count
                    , LogActionStatus.Failure, LogActionType.FileOnline);
            }
            catch (Exception ex)
            {
                // The exception is swallowed; fragments appended before the failure are still sent
                // by the finally block.
                ologger.LogToFile("Error creating the upload complete message! Continuing to next file... "
                                    + "Ex Message :::" + ex.Message, LogActionStatus.Debug, LogActionType.GeneralError);
            }
            finally
            {
                // send the complete message in every case (paused, canceled, completed)
                ologger.LogToFile(" BEGIN SENDING COMPLETE USING PIPE", LogActionStatus.Information, LogActionType.BeginSending);

                // CompleteHeader is filled with sGUID, nID and every fragment; it is sent even
                // when no fragment was built.
                string completeMessage = string.Format(XmlTemplates.CompleteHeader, sGUID, nID, sbResponse);
                vSendPipeMessage(completeMessage, true);

                ologger.LogToFile(" END SENDING COMPLETE USING PIPE", LogActionStatus.Failure, LogActionType.BeginSending);
                // Processed entries are removed from lstActionFiles under their FileSource, not
                // under the name they were looked up by in the loop above.
                foreach (OnlineFile oProcessedFile in lstProcessedFiles)
                {
                oFile = oProcessedFile;
                if (oFile != null)
                {
                    lock (oLockObject)
                    {
                        lock (lstActionFiles) { lstActionFiles.Remove(oFile.FileSource); }
                        lock (lstFilesToBeUploaded) { lstFilesToBeUploaded.Remove(oFile); }
                    }
                    if (succeeded)
                    {
                        try
                        {
                            // With EnbaleHybridBackup on, the local file and its .GSxml are kept
                            // after a successful upload.
                            if (!_Settings._Configurations.EnbaleHybridBackup)
                            {
                                File.Delete(oFile.FileName);
                                File.Delete(oFile.FileName + ".GSxml");
                            }
                        }
                        catch (IOException exxx)
                        {
                            ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: " + oFile.FileName + "ex Message ::: " + exxx.Message
                                , LogActionStatus.Failure, LogActionType.FileOnline);
                        }
                    }
                }
                }

                // Cleared before the completion signal and the semaphore release below.
                bSemaphoreWaiting = false;

                lock (UploadAppend)
                {
                    // The waiter is released when nothing is left to upload, or when
                    // bUploadAppended or bWorkingListCompleted is already set.
                    if (lstFilesToBeUploaded.Count == 0 || bUploadAppended || bWorkingListCompleted)
                    {
                        UploadOperationCompletedSignal.Set();
                    }
                }

                try
                {
                    // Release throws SemaphoreFullException when the count is already at its
                    // maximum; that case is ignored, so an extra completion cannot raise the slot
                    // count.
                    oUploadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                    // semaphore is full already
                }

                // The calling thread is taken out of the running-thread tracking as the last step.
                lock (oCurrentlyRunnigActionThreads)
                { oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread); }
            }
        }

        /// <summary>
        /// Handles a progress report. It updates the byte counters, marks the file as Processing on
        /// its first upload pass, saves a resume offset at chunk boundaries, throttles reports to
        /// MinUpdateRate, and then sends an UploadProgress message.
        /// </summary>
        private void onlineObject_UploadProgress(string fileName, long uploaded, long totalSize, int uploadCount, long TransferredBuffer, bool isVerify)
        {
            // Once an online error is flagged, reports are dropped before any counter is touched.
            if (bOnlineErrorOccured)
                return;

            // success rate calculation
            Interlocked.Add(ref actualTotalUpload, TransferredBuffer);
            // _byteCount counts bytes since the last chunk boundary; it is reset together with
            // _start when an offset is saved.
            Interlocked.Add(ref _byteCount, TransferredBuffer);
            ProgressInfo info;

            bool bIsStreaming = false;
            OnlineFile oFile;
            // The whole remaining body, including the pipe send, runs under oUploadProgressLock,
            // so progress reports are handled one at a time.
            lock (oUploadProgressLock)
            {
                if (lstActionFiles.TryGetValue(fileName, out oFile))
                {
                    // The chunk size depends on the uncompressed size, so the boundary test below
                    // uses the same unit the transfer was split into.
                    int nChunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)oFile.FileUnCompressedSize);
                    // Status and offset bookkeeping happen only on the first upload pass of a
                    // file.
                    if (uploadCount == 1)
                    {
                        oFile.FileStatus = OnlineFileStatus.Processing;
                        lock (lstFilesToBeUploaded)
                        {
                            // The entry must also be in lstFilesToBeUploaded; otherwise IndexOf
                            // returns -1 and the indexer throws, which this method does not catch.
                            lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(oFile)].FileStatus = OnlineFileStatus.Processing;
                        }
                        // An offset is saved only at an exact multiple of the chunk size. For
                        // example, with a 4 MiB chunk, an upload of 8 MiB stores offset 8 MiB; an
                        // upload of 0 also matches. The rate counters are then reset and the
                        // action list is serialized so the offset persists.
                        if ((uploaded % nChunkSize) == 0)
                        {
                            lock (lstActionFiles)
                            {
                                oFile.FileOffset = Convert.ToInt64(uploaded);
                            }
                            lock (lstFilesToBeUploaded)
                            {
                                lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(oFile)].FileOffset = Convert.ToInt64(uploaded);
                            }
                            Interlocked.Exchange(ref _byteCount, 0);
                            Interlocked.Exchange(ref _start, CurrentMilliseconds);
                            // To serialize the List of the Actions !!
                            nSerializeActionFileList();
                        }
                        // A non-blank SubFilesNames marks a streamed container, and each sub-entry
                        // that is still known is marked Processing as well.
                        if (oFile.SubFilesNames.Trim() != string.Empty)
                        {
                            bIsStreaming = true;
                            string[] sZipFileNames = oFile.SubFilesNames.TrimEnd('|').Split('|');
                            OnlineFile oFileSub;
                            foreach (string sFileNames in sZipFileNames)
                            {
                                if (lstActionFiles.TryGetValue(sFileNames, out oFileSub))
                                {
                                    lock (lstActionFiles)
                                    {
                                        oFileSub.FileStatus = OnlineFileStatus.Processing;
                                    }
                                    lock (lstFilesToBeUploaded)
                                    {
                                        lstFilesToBeUploaded[lstFilesToBeUploaded.IndexOf(oFileSub)].FileStatus = OnlineFileStatus.Processing;
                                    }
                                }
                            }
                        }
                    }
                }

                // Reports for files not in lstActionFiles send nothing.
                if (oFile == null)
                    return;

                int nProgressChunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)oFile.FileUnCompressedSize);

                lock (_uploadProgressTable)
                {
                    // On the first report for a key, the position is recorded and totalSize is
                    // added to TotalUploadedSize; the complete handlers later subtract each file's
                    // FileSize.
                    if (!_uploadProgressTable.TryGetValue(fileName, out info))
                    {
                        info.LastTransferred = (uint)uploaded;
                        info.TimeStart = DateTime.Now;

                        Interlocked.Add(ref TotalUploadedSize, totalSize);
                        if (ologger != null)
                            ologger.LogToFile("Adding FIle to Upload Dictionary ::: FileName :::" + fileName + "File Size ::: " + totalSize +
                                "   Total Uploaded Size ::: " + TotalUploadedSize, LogActionStatus.Debug, LogActionType.FileOnline);

                        _uploadProgressTable.Add(fileName, info);
                    }
                    // When the remainder within the chunk differs from StreamingBufferSize, a
                    // report older than the stored position returns early. When it equals
                    // StreamingBufferSize, the position is overwritten; for example, chunk 10 with
                    // buffer 2 and uploaded 22 gives a remainder of 2.
                    if (_uploadProgressTable.TryGetValue(fileName, out info) && (uploaded % nProgressChunkSize) != oSettings.StreamingBufferSize)
                    {
                        if (info.LastTransferred > uploaded)
                        {
                            return;
                        }
                    }
                    else
                    {
                        info.LastTransferred = (uint)uploaded;
                        info.TimeStart = DateTime.Now;

                        _uploadProgressTable[fileName] = info;
                    }
                }

                // Exit early if we're not at the completion yet, and we didn't wait long enough
                TimeSpan timeSinceLastUpdate = DateTime.UtcNow - _lastUpdate;

                // Duration makes the gap absolute. Reports arriving within MinUpdateRate
                // milliseconds of the last sent one return here, and _lastUpdate moves only when a
                // message goes out.
                TimeSpan ts = timeSinceLastUpdate.Duration();
                if (ts < new TimeSpan(0, 0, 0, 0, oSettings.MinUpdateRate).Duration())
                {
                    return;
                }

                _lastUpdate = DateTime.UtcNow;

                // Same remainder test as above; on this path the stored position is brought up to
                // the current value.
                if ((uploaded % nProgressChunkSize) != oSettings.StreamingBufferSize)
                {
                    info.LastTransferred = (uint)uploaded;
                    info.TimeStart = DateTime.Now;
                    lock (_uploadProgressTable) { _uploadProgressTable[fileName] = info; }
                }

                fileName = fileName.Trim();

                double valProgress = 0;
                long nTransmittedTotal = 0, nFilesCount = 0;
                string FileStreamingName = string.Empty;
                // The lock has no braces, so it covers only the following if statement, which is
                // where the table is enumerated.
                lock (_uploadProgressTable)
                if (oFile != null)
                {
                    // For a streamed container, the counts come from the entry whose FileSource
                    // equals the first sub-file name; if that entry is not found, the totals stay
                    // 0 and the name stays empty.
                    if (bIsStreaming)
                    {
                        string[] sZipFileNames = oFile.SubFilesNames.TrimEnd('|').Split('|');
                        OnlineFile oActualFile = lstFilesToBeUploaded.Find((OnlineFile ofile) => { return ofile.FileSource == sZipFileNames[0]; });
                        if (oActualFile != null)
                        {
                            // With parallel transfers, the stored positions of all table entries
                            // are summed. The name field carries the number of sub-files as text,
                            // set only if the table has a key, and the file count is the number of
                            // table entries.
                            if (oSettings.MaxTransfer > 1)
                            {
                                // get the total number of bytes sent via all streams
                                foreach (ProgressInfo value in _uploadProgressTable.Values)
                                {
                                    nTransmittedTotal += value.LastTransferred;
                                }
                                foreach (string file in _uploadProgressTable.Keys)
                                {
                                    FileStreamingName = sZipFileNames.Length.ToString();
                                    break;
                                }
                                nFilesCount = _uploadProgressTable.Keys.Count;
                            }
                            else
                            {
                                nTransmittedTotal = uploaded;
                                FileStreamingName = sZipFileNames.Length.ToString();
                                // For a single stream the count is 2 × uploadCount − 1; for
                                // example, uploadCount 3 gives 5.
                                nFilesCount = uploadCount + (uploadCount - 1);
                            }
                        }
                    }
                    else
                    {
                        // Non-streamed parallel case: the name comes from the first key's
                        // CallBackPath, or the key itself if it is not in lstActionFiles. The
                        // count is the number of table entries plus uploadCount − 1; for example,
                        // 2 entries and uploadCount 4 give 5.
                        if (oSettings.MaxTransfer > 1)
                        {
                            // get the total number of bytes sent via all streams
                            foreach (ProgressInfo value in _uploadProgressTable.Values)
                            {
                                nTransmittedTotal += value.LastTransferred;
                            }
                            OnlineFile oActualFile = null;
                            foreach (string file in _uploadProgressTable.Keys)
                            {
                                if (lstActionFiles.TryGetValue(file, out oActualFile))
                                {
                                    FileStreamingName = oActualFile.CallBackPath;
                                    break;
                                }
                                else
                                {
                                    FileStreamingName = file;
                                    break;
                                }
                            }
                            nFilesCount = _uploadProgressTable.Keys.Count + (uploadCount - 1);
                            // The summed total is capped at TotalUploadedSize so the reported
                            // progress does not exceed the reported size.
                            if (nTransmittedTotal > TotalUploadedSize)
                                nTransmittedTotal = TotalUploadedSize;
                        }
                        else
                        {
                            // Single stream: this file's own position, callback path and pass
                            // number are reported.
                            nTransmittedTotal = uploaded;
                            if (oFile != null)
                                FileStreamingName = oFile.CallBackPath;
                            nFilesCount = uploadCount;
                        }
                    }
                }
                // valProgress is always 0 here. The size sent is TotalUploadedSize for parallel
                // transfers and this file's totalSize otherwise.
                string sProgressMsg = string.Format(XmlTemplates.UploadProgress, sGUID, nID, valProgress, nFilesCount.ToString(), isVerify, sEncodeBase64(FileStreamingName),
                                                    nTransmittedTotal, oSettings.MaxTransfer > 1 ? TotalUploadedSize : totalSize, oFile.IsSystemFile);
                vSendPipeMessage(sProgressMsg, true);
            }
        }


        /// <summary>
        /// Builds one DeleteComplete response for a batch of deleted paths, drops each path from
        /// the delete bookkeeping, releases one delete slot and sends the response.
        /// </summary>
        private void onlineObjectDelete_DeleteMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            try
            {
                XmlDocument document = xmlDocBuildResponse("DeleteComplete", sGUID, nID);
                // If the built document has no OnlineApi/Response node, root is null and the first
                // AppendChild throws; the catch then logs, and no message is sent and no slot is
                // released.
                XmlElement root = (XmlElement)document.SelectSingleNode("OnlineApi/Response");
                for (var i = 0; i < filesNames.Length; i++)
                {
                    if (ologger != null)
                        ologger.LogToFile("Delete Complete for the file ::: " + filesNames[i] + "Error Code ::: " + errorCode.ToString() +
                                          "Error Message ::: " + errorMessage, LogActionStatus.Debug, LogActionType.FileDelete);
                    XmlElement downloadNode = document.CreateElement("File");

                    root.AppendChild(downloadNode);

                    //filePath
                    XmlElement filePathNode = document.CreateElement("Path");
                    filePathNode.InnerText = filesNames[i];
                    downloadNode.AppendChild(filePathNode);

                    //succsess
                    XmlElement succsessNode = document.CreateElement("Success");
                    // Success holds the error code's enum name, and the same code is written for
                    // every file in the batch.
                    succsessNode.InnerText = errorCode.ToString();
                    downloadNode.AppendChild(succsessNode);

                    OnlineFile ActionFile = null;
                    // The lookup is done outside the lock and the removal inside it.
                    if (lstActionFiles.TryGetValue(filesNames[i], out ActionFile))
                    {
                        lock (lstActionFiles)
                        {
                            if (ologger != null)
                                ologger.LogToFile("Deleting the file from lstActionFiles :::  " + filesNames[i],
                                                    LogActionStatus.Debug, LogActionType.FileDelete);
                            lstActionFiles.Remove(filesNames[i]);
                        }
                    }

                    // FIND DELETED FILE SOURCE PATH
                    OnlineFile DeletedFile = null;
                    lock (lstFilesToBeDeleted)
                    {
                        // A pending delete matches when FileDestination + "/" + FileName equals
                        // the reported path; for example, "/docs" and "a.txt" match "/docs/a.txt".
                        // Only the first match is removed.
                        DeletedFile = lstFilesToBeDeleted.Find((OnlineFile fileOnline) => { return ((fileOnline.FileDestination + "/" + fileOnline.FileName) == filesNames[i]); });
                        if (DeletedFile != null)
                        {
                            if (ologger != null)
                                ologger.LogToFile("Deleting the file from lstFilesToBeDeleted :::  " + filesNames[i],
                                                    LogActionStatus.Debug, LogActionType.FileDelete);
                            lstFilesToBeDeleted.Remove(DeletedFile);
                            // lstDeletedFilesNames is keyed by the source path, not by the remote
                            // path reported here.
                            lock (lstDeletedFilesNames) { lstDeletedFilesNames.Remove(DeletedFile.FileSource); }
                        }
                    }
                }
                try
                {
                    // Exactly one slot is released per callback, however many files the batch
                    // held.
                    oDeleteSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                    // semaphore is full already
                }
                vSendPipeMessage(document.OuterXml, true);
            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogToFile("Error While Sending Delete Complete to the Service ::: Ex message " + ex.Message,
                                    LogActionStatus.Debug, LogActionType.FileDelete);
            }
        }

        /// <summary>
        /// Handles completion of a batch. filesName, isSucceded and errorCode are parallel arrays
        /// read by the same index. filesName[0] identifies the batch for logging and for progress
        /// tracking.
        /// </summary>
        private void onlineObject_UploadMultiFilesComplete(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, object CallerEvent)
        {
            OnlineFile oFile = null;
            StringBuilder sbResponse = new StringBuilder();

            string FilesNames = string.Empty;
            try
            {
                // An empty array throws here. The catch logs it, and the finally block still sends
                // an empty CompleteHeader and releases the slot.
                FilesNames = filesName[0]; // used for Logging Each Complete With File With Unique Name !!!

                if (ologger != null)
                    ologger.LogToFile(" Upload Multi Files Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::  ...  FileNames[0] :::--->" + FilesNames
                                   + "    Files Count :::--->  " + filesName.Length, LogActionStatus.Information, LogActionType.BeginSending);

                // Unlike the single-file handler, this compares the whole stored string with the
                // first name.
                if (sUploadProgressedFilePath == FilesNames)
                {
                    sUploadProgressedFilePath = string.Empty;
                    if (ologger != null)
                        ologger.LogToFile("sUploadProgressedFilePath ::::: -------------> @ Complete Event :::::   " + FilesNames, LogActionStatus.Debug, LogActionType.BeginSending);
                }

                string sQuery = string.Empty;

                for (int i = 0; i < filesName.Length; i++)
                {
                    // Names missing from lstActionFiles are logged and get no fragment.
                    if (lstActionFiles.TryGetValue(filesName[i], out oFile))
                    {
                        sQuery = oFile.SQLQuery;

                        // Any failure, including cancel and connection errors, renames .GSxml to
                        // ._GSxml unless a ._GSxml file already exists.
                        if (!isSucceded[i])
                        {
                            if (!File.Exists(oFile.FileName + "._GSxml"))
                            {
                                try
                                {
                                    File.Move(oFile.FileName + ".GSxml", oFile.FileName + "._GSxml");
                                    ologger.LogToFile(" Renamig the file  ::: " + oFile.FileName + ".GSxml  to the ._GSXML", LogActionStatus.Information, LogActionType.FileOnline);
                                }
                                catch (IOException exx)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: " + oFile.FileName + "ex Message ::: " + exx.Message
                                        , LogActionStatus.Failure, LogActionType.FileOnline);
                                }
                            }
                        }
                        // The size is taken off TotalUploadedSize whatever the outcome, mirroring
                        // the single-file handler.
                        Interlocked.Add(ref TotalUploadedSize, -oFile.FileSize);


                        StringBuilder sbQueryBuilder = null;
                        // SQL elements are built only for files that succeeded, using the same
                        // decode, replace and encode steps as the single-file handler.
                        if (!string.IsNullOrEmpty(sQuery) && isSucceded[i])
                        // Special Handling For thge Query, where i need to put the File Name (PATH after Upload) instead of the Path BEFORE Upload
                        // This is sucuring that Each uploaded files has a Unique file name, thus creting without using GUID with some scenarios like deleting
                        {
                            sbQueryBuilder = new StringBuilder();
                            string[] queries = sQuery.Split(new string[] { sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string singleQuery in queries)
                            {
                                string actualQuery = sDecodeFrom64(singleQuery);

                                actualQuery = actualQuery.Replace("$$RedirectPath$$", oFile.FileDestination);
                                sbQueryBuilder.Append("<SQL><![CDATA[");

                                sbQueryBuilder.Append(sEncodeTo64(actualQuery));
                                sbQueryBuilder.Append("]]></SQL>");

                            }

                        }

                        sbResponse.Append(string.Format(XmlTemplates.UploadFileComplete
                                                                , string.IsNullOrEmpty(oFile.CallBackPath) ? sEncodeBase64(filesName[i]) : sEncodeBase64(oFile.CallBackPath)
                                                                , sEncodeBase64(oFile.FileSource)
                                                                , sbQueryBuilder != null ? sbQueryBuilder.ToString() : string.Empty
                                                                , isSucceded[i]
                                                                , Convert.ToInt32(errorCode[i])
                                                                , oFile.FileFlags, oFile.IsSystemFile, oFile.FileSize, oFile.FileModifcationDate, filesName[i]));
                    }
                    else if (ologger != null)
                        ologger.LogToFile("OM Upload MultiFiles Complete ::: Cannot Find the File ------>" + filesName[i] + "  in the generic List"
                            , LogActionStatus.Debug, LogActionType.BeginSending);
                }

                if (ologger != null)
                    ologger.LogToFile(" End Processing Multiple files (File Upload Complete)::: list files count :: " + lstFilesToBeUploaded.Count
                        , LogActionStatus.Failure, LogActionType.BeginSending);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error creating the upload complete message! Continuing to next file.Ex Message :::" + ex.Message
                                + "      Ex StackTrace :: " + ex.StackTrace, LogActionStatus.Debug, LogActionType.GeneralError);
            }
            finally
            {
                ologger.LogToFile(" BEGIN SENDING COMPLETE USING PIPE", LogActionStatus.Information, LogActionType.BeginSending);

                // send the complete message in every case (paused, canceled, completed)
                string completeMsg = string.Format(XmlTemplates.CompleteHeader, sGUID, nID, sbResponse.Length == 0 ? string.Empty : sbResponse.ToString());
                vSendPipeMessage(completeMsg, true);

                ologger.LogToFile(" END SENDING COMPLETE USING PIPE", LogActionStatus.Failure, LogActionType.BeginSending);

                // Only the progress entry keyed by the first name is removed.
                lock (_uploadProgressTable)
                { _uploadProgressTable.Remove(FilesNames); }

                // This second pass removes the batch from both collections after the reply is
                // sent, so the reply is built while the entries still exist.
                for (int i = 0; i < filesName.Length; i++)
                {
                    if (lstActionFiles.TryGetValue(filesName[i], out oFile))
                    {
                        lock (oLockObject)
                        {
                            lock (lstActionFiles) { lstActionFiles.Remove(filesName[i]); }
                            lock (lstFilesToBeUploaded) { lstFilesToBeUploaded.Remove(oFile); }
                        }

                        if (isSucceded[i])
                        {
                            // Thumbnails are deleted after success even when hybrid backup keeps
                            // other files.
                            if (!_Settings._Configurations.EnbaleHybridBackup || oFile.IsThumbnailFile)
                            {
                                try
                                {
                                    File.Delete(oFile.FileName + ".GSxml");
                                    File.Delete(oFile.FileName);
                                }
                                catch (IOException exxx)
                                {
                                    ologger.LogToFile(" Cannot Delete the Files or its GSXML ::: " + oFile.FileName + "ex Message ::: " + exxx.Message
                                        , LogActionStatus.Failure, LogActionType.FileOnline);
                                }
                            }
                        }
                    }
                }

                // Same completion test as the single-file handler.
                lock (UploadAppend)
                {
                    if (lstFilesToBeUploaded.Count == 0 || bUploadAppended || bWorkingListCompleted)
                    {
                        UploadOperationCompletedSignal.Set();
                    }
                }

                try
                {
                    // As above, a full semaphore is ignored so a surplus release does not fail the
                    // handler.
                    oUploadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                    // semaphore is full already
                }

                // Here the waiting flag is cleared after the release, whereas the single-file
                // handler clears it before the signal.
                bSemaphoreWaiting = false;

                // The calling thread is removed from the running-thread tracking as the final
                // step.
                lock (oCurrentlyRunnigActionThreads)
                { oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread); }
            }
        }

        #endregion

    }
}
