/*
 * Downloads server files into local paths in chunks over HTTP, starting from an offset rounded
 * down to a chunk boundary, and also offers a public entry point that clears the abort flag before
 * fetching small files. For each chunk, the worker builds a request whose headers carry the
 * credentials, a fresh time stamp, the Base64 file name, and the chunk offset and size. It then
 * reads the response body into a buffer and writes that buffer at the same offset in the local
 * file. The server's errorCode header decides between the success path and the error switch, and
 * the success response's fileSize header sets the total length that ends the chunk loop. Progress,
 * completion, abort and failure are reported through the Inner callbacks, and the shared
 * _abortSignal field is checked after every read and after every chunk. Network failures and stale
 * time stamps are retried by calling the worker again with tries raised by one.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services;
using LanreNor;
using Ionic.Zip;
using Timeline.Online;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Downloads the files chunk by chunk, starting from the given offset
        /// </summary>
        private void GetNormalFilesThread(string serverPageName, string userName, string password, string machineName, string GUID,
                                          Dictionary<string, string> files, int chunkSize, long fileSizeFromManager, long offset,
                                          int bufferSize, string fileHash, long fileCompressedSize, long fileUnCompressedSize, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager DownloadChunks", JalteTra.LogActionStatus.StartAction, JalteTra.LogActionType.Other);
            _logger.LogToFile("     XspManager DownloadChunks URI: " + serverPageName, JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);

            // This adds the handler to the process-wide callback list on every call, recursive
            // retries included, so it applies to every HttpWebRequest in the application domain,
            // not just this download.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            // Holds the total byte length reported by the server and stays 0 until a successful
            // response carries a fileSize header. The loop condition below compares against it, so
            // before that first response only the firstTime flag keeps the loop running.
            long chunksTotal = 0; //this is the max which file size
            // Integer division rounds the resume point down to a chunk boundary. For example, an
            // offset of 1,500,000 with a chunk size of 1,048,576 becomes 1,048,576, so the partly
            // written chunk is fetched again in full.
            long currentOffset = (offset / chunkSize) * chunkSize;

            //this is the global received size
            long globalReceivedSize = 0;
            // Every path through the body ends in a return, so only the first entry of files is
            // processed in one call, and any retry restarts this loop from that first entry.
            foreach (KeyValuePair<string, string> oneFile in files)
            {
                // Declared outside the try so the catch handlers can pass the chunk position
                // reached so far to a retry. It is still 0 if the failure happens before the file
                // is opened.
                long currentOffsetResume = 0;
                try
                {
                    // If the path has no directory part, GetDirectoryName returns null.
                    // CreateDirectory then throws, and the general catch at the end reports
                    // InternalError.
                    string folderToMake = Path.GetDirectoryName(oneFile.Value);
                    if (!Directory.Exists(folderToMake))
                        Directory.CreateDirectory(folderToMake);

                    // OpenOrCreate keeps the bytes already on disk, so chunks written by an
                    // earlier attempt survive and later chunks are written in place by offset.
                    // FileShare.Read lets other readers open the file while it is being written.
                    using (FileStream fs = new FileStream(oneFile.Value, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        bool firstTime = true;
                        currentOffsetResume = currentOffset;
                        // The firstTime flag forces one pass while chunksTotal is still 0. After
                        // that, the loop runs until the offset reaches the size reported by the
                        // server. The step uses chunkSize, which the success path may shrink for
                        // the last chunk.
                        for (; currentOffsetResume < chunksTotal || firstTime; currentOffsetResume += chunkSize)
                        {
                            _logger.LogToFile("     XspManager DownloadChunks FIRST line in Loop --------------------------------------- ", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);
                            _logger.LogToFile("     XspManager DownloadChunks Chunk offset: " + currentOffsetResume.ToString(), JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);

                            // A new time stamp is taken for every chunk, so each request carries
                            // its own value in both the timeStamp header and the credential value
                            // built from it.
                            string timeStamp = GetTimeStamp();

                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 START ", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);
                            //convert using UTF8 for preserving the language
                            byte[] bFileName = new byte[oneFile.Key.Length];
                            // The name is turned into UTF-8 bytes and then Base64 so that
                            // non-ASCII characters can travel in an HTTP header.
                            bFileName = System.Text.Encoding.UTF8.GetBytes(oneFile.Key.ToString());
                            string base64FileName = Convert.ToBase64String(bFileName);
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 END ", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);

                            firstTime = false;

                            _logger.LogToFile("     XspManager DownloadChunks filling headers START", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);

                            //first prepare the web request to donwload the file
                            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(serverPageName);
                            webReq.Accept = "*/*";
                            webReq.Timeout = GetRequestTimeout(0);

                            webReq.Headers.Add("userName", userName);
                            // The passWord header carries the value SH1 builds from the user name,
                            // the password and this request's time stamp, so the value changes
                            // with every chunk.
                            webReq.Headers.Add("passWord", SH1(userName, password, timeStamp));
                            webReq.Headers.Add("machineName", machineName);
                            webReq.Headers.Add("GUID", GUID);
                            webReq.Headers.Add("FileHash", fileHash);
                            webReq.Headers.Add("fileCompressedSize", fileCompressedSize.ToString());
                            webReq.Headers.Add("fileUnCompressedSize", fileUnCompressedSize.ToString());
                            webReq.Headers.Add("BuildNumber", _BuildNumber.ToString());
                            webReq.Headers.Add("Action", "GetChunkOfFile");
                            webReq.Headers.Add("timeStamp", timeStamp);
                            webReq.Headers.Add("fileName", base64FileName);
                            // Tells the server where in the file this chunk starts. The same
                            // offset is used for the Seek before the local write, so the two stay
                            // aligned.
                            webReq.Headers.Add("chunkOffset", currentOffsetResume.ToString());
                            webReq.Headers.Add("chunkSize", chunkSize.ToString());
                            webReq.Headers.Add("fileSize", fileSizeFromManager.ToString());
                            webReq.Headers.Add("UserID", sUserID);
                            webReq.Headers.Add("MachineID", sMachineID);
                            webReq.UserAgent = _userAgent;

                            int actualBufferSize = bufferSize;
                            int totalBytesReceived = 0;
                            // This buffer is replaced on the success path once the real chunk
                            // length is known. Every other path returns before the write, so the
                            // write always uses the replaced buffer.
                            byte[] ReceivedData = new byte[chunkSize];
                            string sTimeDifference = string.Empty;
                            _logger.LogToFile("     XspManager DownloadChunks filling headers END", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);

                            _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", JalteTra.LogActionStatus.StartAction, JalteTra.LogActionType.None);
                            // GetResponse blocks until the headers arrive. Network failures and
                            // timeouts throw a WebException, which the outer handler turns into a
                            // delayed retry.
                            using (HttpWebResponse resp = (HttpWebResponse)webReq.GetResponse())
                            {
                                _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", JalteTra.LogActionStatus.StartAction, JalteTra.LogActionType.None);
                                // Get Response Stream and copy files in local directory
                                using (Stream ResponseStream = resp.GetResponseStream())
                                {
                                    //Response Headers
                                    var respHeader = resp.Headers;

                                    _logger.LogToFile("     XspManager DownloadChunks after getting ResponseHeaders", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);
                                    // A non-numeric errorCode makes long.Parse throw a
                                    // FormatException. That lands in the general catch and is
                                    // reported as InternalError.
                                    if (respHeader["errorCode"] != null)
                                    {
                                        long.Parse(respHeader.Get("errorCode"));
                                    }
                                    else
                                    {
                                        ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.InternalError, "Missing ErrorCode From XSP Server.");
                                        // This return and the others inside the using blocks still
                                        // dispose the response stream, the response and the file
                                        // stream.
                                        return;
                                    }

                                    _logger.LogToFile("     XspManager DownloadChunks ErrorCode From Server: " + (DalvoniaErrorCodes)Convert.ToInt32(respHeader["errorCode"].ToString()), JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);

                                    if (respHeader["MachineStatus"] != null)
                                    {
                                        // The call is made with a new default MachineStatusInfo
                                        // whenever the header exists. The header's value itself is
                                        // never read.
                                        MachineStatusInfoInner(new OnlineHandlerBase.MachineStatusInfo());
                                    }

                                    if (Convert.ToInt32(respHeader["errorCode"].ToString()) == (int)DalvoniaErrorCodes.Success)
                                    {

                                        // The total is refreshed from every successful response
                                        // that carries the header. If the header never arrives,
                                        // chunksTotal stays 0: the first pass then reads and
                                        // writes nothing, and the file is cut to zero length at
                                        // the end.
                                        if (respHeader.Get("fileSize") != null)
                                        {
                                            long parsedFileSize;
                                            if (!long.TryParse(respHeader.Get("fileSize"), out parsedFileSize) || parsedFileSize < 0)
                                            {
                                                fs.Close();
                                                _logger.LogToFile("     XspManager Download Chunks Invalid fileSize From Server", JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.DataRetrieval);
                                                ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.InternalError, "Invalid fileSize From XSP Server.");
                                                return;
                                            }
                                            chunksTotal = parsedFileSize;
                                        }

                                        int bytesReceived = 0;
                                        // This clamps the chunk size for files smaller than one
                                        // chunk. For a 300,000-byte file with 1,048,576-byte
                                        // chunks, chunkSize becomes 300,000.
                                        if (chunksTotal < chunkSize)
                                            chunkSize = (int)chunksTotal;

                                        // This shrinks the final chunk to the bytes that are left.
                                        // For example, with a 2,500,000-byte file and
                                        // 1,048,576-byte chunks, the third chunk starts at
                                        // 2,097,152, so chunkSize becomes 402,848. Both loop
                                        // counters then reach exactly 2,500,000. An empty file
                                        // gives a chunk size of 0, so no read happens.
                                        long bytesRemaining = chunksTotal - currentOffset;
                                        if (bytesRemaining < 0)
                                            bytesRemaining = 0;
                                        if (bytesRemaining <= chunkSize)
                                            chunkSize = (int)bytesRemaining;

                                        // Keeps a single Read from asking for more bytes than the
                                        // chunk holds, so the destination index plus the count
                                        // never goes past the end of ReceivedData.
                                        if (chunkSize < actualBufferSize)
                                            actualBufferSize = chunkSize;

                                        long chunksRemaining = chunkSize;

                                        totalBytesReceived = 0;
                                        ReceivedData = new byte[chunkSize];
                                        // A start value of tick zero means the time check passes
                                        // on the first read, so the first read of each chunk
                                        // always sends a progress report.
                                        DateTime lastDateTime = new DateTime(0);
                                        int totalBytesReadUntilNow = 0;
                                        //read till the end of this chunk (the remaining length)
                                        while (chunksRemaining != 0)
                                        {
                                            try
                                            {
                                                //read the next buffer of the response
                                                bytesReceived = ResponseStream.Read(ReceivedData, totalBytesReceived, actualBufferSize);
                                            }
                                            catch (System.IO.IOException ioEx)
                                            {
                                                fs.Close();
                                                if (webReq != null)
                                                    webReq.Abort();
                                                _logger.LogToFile("     XspManager Download Chunks IOException: " + ioEx.Message, JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.DataRetrieval);
                                                ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.WebServiceConnection, ioEx.Message);
                                                return;
                                            }
                                            // A result of zero means the server closed the body
                                            // before the chunk was complete. This is treated as a
                                            // connection error and is not retried here.
                                            if (bytesReceived <= 0)
                                            {
                                                fs.Close();
                                                if (webReq != null)
                                                    webReq.Abort();
                                                _logger.LogToFile("     XspManager Download Chunks response ended before the chunk was complete", JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.DataRetrieval);
                                                ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.WebServiceConnection, "Response ended before the chunk was complete.");
                                                return;
                                            }
                                            totalBytesReceived += bytesReceived;
                                            totalBytesReadUntilNow += bytesReceived;
                                            chunksRemaining -= bytesReceived;

                                            // The request size shrinks to what is left. With a
                                            // 10,000-byte chunk and a 4,096-byte buffer, the reads
                                            // ask for 4,096, then 4,096, then 1,808, so the last
                                            // read ends exactly at the end of the buffer.
                                            if (chunksRemaining < actualBufferSize)
                                                actualBufferSize = (int)chunksRemaining;
                                            globalReceivedSize = currentOffset + totalBytesReceived;
                                            
                                            //every interval we want to notify the download progress
                                            if (DateTime.Now - lastDateTime > (new TimeSpan(0, 0, 0, 0, 250)) || (chunksRemaining == 0))
                                            {
                                                DownloadProgressInner(oneFile.Value.ToString(), globalReceivedSize, chunksTotal, 1, totalBytesReadUntilNow, false);
                                                lastDateTime = DateTime.Now;
                                                totalBytesReadUntilNow = 0;
                                            }
                                            // The throttle runs after each read. Then the shared
                                            // abort flag is checked, so a cancel takes effect
                                            // within one buffer. The file is closed but not
                                            // deleted, and the chunks already written stay on
                                            // disk.
                                            ThrottleInner();// Manage Bandwitdh
                                            if (_abortSignal == true)
                                            {
                                                fs.Close();
                                                if (webReq != null)
                                                    webReq.Abort();

                                                _logger.LogToFile("     XspManager Download Chunks User Abort", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Other);
                                                DownloadAbortedInner(oneFile.Value);
                                                return;
                                            }
                                        }

                                        // Moves the chunk base forward in step with the loop
                                        // variable, so the next chunk's remaining-bytes and
                                        // progress figures start from the new position.
                                        currentOffset += chunkSize;
                                    }
                                    else
                                    {
                                        // The file is closed before the switch so that File.Delete
                                        // in the cases below does not hit a file this method still
                                        // has open.
                                        fs.Close();
                                        // Server Side Errors
                                        switch ((DalvoniaErrorCodes)Convert.ToInt32(respHeader["errorCode"].ToString()))
                                        {
                                            case DalvoniaErrorCodes.InvalidTimeStamp:
                                                ResponseStream.Close();
                                                if (respHeader.Get("TimeDifference") != null)
                                                {
                                                    sTimeDifference = respHeader.Get("TimeDifference").ToString();
                                                }
                                                _logger.LogToFile("     XspManager Download Chunks InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                // If the server sent no TimeDifference header,
                                                // FixTimeStamp receives an empty string. The retry
                                                // that follows has no pause, unlike the network
                                                // retries.
                                                FixTimeStamp(sTimeDifference, _TempFolder);
                                                if (tries <= _maxNumberToTry)
                                                {
                                                    // The retry passes the current chunk position and
                                                    // the possibly shrunken chunkSize. The recursive
                                                    // call aligns that offset down again and starts over
                                                    // from the first file.
                                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                                                         files, chunkSize, fileSizeFromManager, currentOffsetResume, bufferSize,
                                                                         fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                                }
                                                else
                                                {
                                                    ErrorOccurredInner(DalvoniaErrorCodes.InvalidTimeStamp, respHeader["errorMessage"]);
                                                }
                                                return;

                                            case DalvoniaErrorCodes.GeneralReadError:
                                                File.Delete(oneFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks IoError (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                // This case reports failure through the per-file
                                                // completion delegate, called asynchronously with a
                                                // size of 0, instead of through ErrorOccurredInner.
                                                ProgressDownloadSingleCompleteInner.BeginInvoke(oneFile.Value.ToString(), false, (DalvoniaErrorCodes)DalvoniaErrorCodes.GeneralReadError, 0, null, null);
                                                return;

                                            case DalvoniaErrorCodes.InternalError:
                                                File.Delete(oneFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks Internal Exception (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                // These cases call ToString on the errorMessage
                                                // header. If that header is missing, a
                                                // NullReferenceException is thrown, and the general
                                                // catch reports it as InternalError.
                                                ErrorOccurredInner(DalvoniaErrorCodes.InternalError, respHeader["errorMessage"].ToString());
                                                return;

                                            case DalvoniaErrorCodes.MachineSuspended: // Machine
                                                File.Delete(oneFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks MachineSuspended (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.MachineSuspended, respHeader["errorMessage"].ToString());
                                                return;

                                            case DalvoniaErrorCodes.AccountSuspended: // Acc Suspended
                                                File.Delete(oneFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks AccountSuspended (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.AccountSuspended, respHeader["errorMessage"].ToString());
                                                return;

                                            case DalvoniaErrorCodes.UserSuspended: // User Suspended
                                                File.Delete(oneFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks UserSuspended (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.UserSuspended, respHeader["errorMessage"].ToString());
                                                return;
                                    
                                            case DalvoniaErrorCodes.AccountExpired: // Account Expired
                                                // Unlike the other failure cases, this one leaves
                                                // the partial file on disk.
                                                _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.AccountExpired, respHeader["errorMessage"].ToString());
                                                return;

                                            default:
                                                File.Delete(oneFile.Value);
                                                _logger.LogToFile("     XspManager Download Chunks Default Case (Server Side): " + respHeader["errorCode"].ToString(), JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.Error);
                                                // Any code not handled above is passed on to the
                                                // caller as it was received, cast to the error
                                                // enumeration.
                                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(respHeader["errorCode"].ToString()), respHeader["errorMessage"].ToString());
                                                return;
                                        }
                                    }
                                }
                                // Close the response stream.
                                resp.Close();
                            }
                            // Save the full chunk locally
                            try
                            {
                                // Each chunk is written at its own offset, so chunks that are
                                // fetched again overwrite the same bytes and are not appended a
                                // second time.
                                fs.Seek(currentOffsetResume, SeekOrigin.Begin);
                                fs.Write(ReceivedData, 0, ReceivedData.Length);
                                fs.Flush();
                            }
                            catch (System.IO.IOException wrEx)
                            {
                                // A local write failure ends the download as GeneralReadError and
                                // is not retried.
                                _logger.LogToFile("     XspManager Download Chunks :: " + wrEx.Message, JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.DataRetrieval);
                                ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.GeneralReadError, wrEx.Message);
                                return;
                            }
                            catch (System.Net.WebException wEx)
                            {
                                // A WebException here sends the download into the same delayed
                                // retry path as the outer handler, starting again from the current
                                // chunk position.
                                if (webReq != null)
                                    webReq.Abort();

                                _logger.LogToFile("     XspManager Download Chunks :: " + wEx.Message, JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.DataRetrieval);
                                if (tries <= _maxNumberToTry)
                                {
                                    _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.DataRetrieval);
                                    System.Threading.Thread.Sleep(5000);
                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                                          files, chunkSize, fileSizeFromManager, currentOffsetResume, bufferSize,
                                                          fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                }
                                else
                                {
                                    ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.WebServiceConnection, wEx.Message);
                                }

                                return;
                            }
                            catch (Exception Ex)
                            {
                                _logger.LogToFile("     XspManager Download Chunks :: " + Ex.Message, JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.DataRetrieval);
                                ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.InternalError, Ex.Message);
                                return;
                            }

                            // This second abort check catches a cancel that arrives while the
                            // chunk is being written, before the next request goes out.
                            if (_abortSignal == true)
                            {
                                fs.Close();
                                DownloadAbortedInner(oneFile.Value);
                                return;
                            }
                        }

                        // Because OpenOrCreate keeps old content, a file that was longer on disk
                        // is cut to the size reported by the server. A shorter file keeps its
                        // length after the last chunk.
                        fs.SetLength(chunksTotal);
                        fs.Close();

                        // Unlike the GeneralReadError case, completion is reported synchronously
                        // on this thread, with the total byte count.
                        ProgressDownloadSingleCompleteInner(oneFile.Value.ToString(), true, (LanreNor.DalvoniaErrorCodes)DalvoniaErrorCodes.Success, chunksTotal);
                        
                        
                        // Returns after the first file, so the outer loop never moves on to
                        // another entry of files.
                        return;
                    }
                }
                catch (System.Net.WebException wEx) // Network Errors
                {
                    _logger.LogToFile("     XspManager Download Chunks WebException: " + wEx.Message, JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.DataRetrieval);
                    // The retry happens while tries is at most _maxNumberToTry. With tries
                    // starting at 1 and a maximum of 3, there are three retries after the first
                    // attempt, each after a five-second pause.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), JalteTra.LogActionStatus.Progress, JalteTra.LogActionType.DataRetrieval);
                        System.Threading.Thread.Sleep(5000);
                        GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                              files, chunkSize, fileSizeFromManager, currentOffsetResume, bufferSize,
                                              fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                    }
                    else
                    {
                        ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.WebServiceConnection, wEx.Message);
                    }

                    return;
                }
                catch (IOException ioEx)
                {
                    // File system errors raised outside the chunk write, such as when opening the
                    // file or creating the folder, end the download as GeneralReadError and are
                    // not retried.
                    _logger.LogToFile("     XspManager Download Chunks IoError: " + ioEx.Message, JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.DataRetrieval);
                    ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.GeneralReadError, ioEx.Message);
                    return;
                }
                catch (Exception Ex) // Other Errors
                {
                    _logger.LogToFile("     XspManager Download Chunks Exception: " + Ex.Message, JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.DataRetrieval);
                    ErrorOccurredInner((DalvoniaErrorCodes)DalvoniaErrorCodes.InternalError, Ex.Message);
                    return;
                }
            }
            // This line is reached only when files is empty, because every iteration of the loop
            // returns.
            _logger.LogToFile("     XspManager Download Chunks", JalteTra.LogActionStatus.Faild, JalteTra.LogActionType.Other);
        }

        // GetSmallFiles Public Method - Downloads Small Files in the GetSmall file GSFile Definition
        /// <summary>
        /// GetSmallFiles Public Method - Downloads Small Files in the GetSmall file GSFile Definition
        /// </summary>
        public void GetSmallFiles(string serverName, string userName, string password,
                                                  string machineName, string GUID, OnlineHandlerBase.GSFile[] gsFiles, string sUserID, string sMachineID)
        {
            // The shared abort flag is cleared before the work starts, so an abort from an earlier
            // download does not stop this one at its first check.
            _abortSignal = false;
            // Runs on the caller's thread and does not return until the small-file download
            // finishes, passing 0 as the starting count of tries.
            GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, 0, sUserID, sMachineID);
        }
    }
}
