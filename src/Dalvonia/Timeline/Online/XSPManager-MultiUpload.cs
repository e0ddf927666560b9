/*
 * Uploads a batch of files to the server in one HTTP POST, maps chunk-upload result codes to
 * callbacks, and starts a download. UploadMultiFiles clears the shared _abortSignal and calls
 * SendFullFilesThread synchronously with a try count of zero. SendFullFilesThread builds one body:
 * an XML manifest of the files followed by their raw bytes. It streams that body, reads the
 * errorCode header and either reports each file's result through UploadMultiFilesCompleteInner or
 * raises ErrorOccurredInner, calling itself again on timestamp and connection failures until
 * _maxNumberToTry is passed. bParseResult turns a chunk's ErrorInfo into completion or error
 * callbacks and tells the caller whether to keep sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Web.Services;
using System.Xml.Serialization;
using System.Threading;
using System.Xml;
using JalteTra;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using Dalvonia;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Returns true only when the code is CI_OK and this is not the last chunk, which tells the
        /// caller to send the next chunk. Every other path returns false, so sending stops. For
        /// example, CI_OK with bisLastChunck false returns true. CI_OK with bisLastChunck true
        /// closes the source, reports success and returns false. Most failures are reported either
        /// through UploadCompleteInner with false, tied to this file's source path, or through
        /// ErrorOccurredInner with the server's message.
        /// </summary>
        private bool bParseResult(ErrorInfo oErrorInfo, bool bisLastChunck, OntheflyZipStreamClass OntheflyZipStream, ComStreamWrapper fsSource)
        {
            // Unpacks the result once so each case below can read the file, message and code
            // directly.
            GSFile fsFile = oErrorInfo.gsfFile;
            string errorMessage = oErrorInfo.sErrorMessage;
            LanreNor.DalvoniaErrorCodes enumErrorCode = oErrorInfo.enumErrorCode;
            switch (enumErrorCode)
            {
                case LanreNor.DalvoniaErrorCodes.CI_OK:
                    _logger.LogToFile("     XspManager UploadChunks .... Sucess", LogActionStatus.Successful, LogActionType.Informational);
                    // The source stream is closed before success is reported and the state files
                    // are deleted. A failure while closing is swallowed so that completion is
                    // still reported.
                    if (bisLastChunck)
                    {
                        try
                        {
                            if (fsSource != null)
                                fsSource.Close();
                        }
                        catch (Exception) { }
                        // Success is reported against the file's source path, and the on-the-fly
                        // zip state for that path is then removed.
                        UploadCompleteInner(fsFile.fileSource, true, LanreNor.DalvoniaErrorCodes.CI_OK);
                        OntheflyZipStream.vDeleteStateFilesOnComplete(fsFile.fileSource);
                        return false;
                    }
                      // This is the only return of true in the method: a successful chunk that is
                      // not the last one.
                      return true;
                // Server-side IO errors end this file's upload through UploadCompleteInner with a
                // false result, not through ErrorOccurredInner.
                case LanreNor.DalvoniaErrorCodes.XSP_IO_ERROR_SERVER_SIDE:
                      _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      UploadCompleteInner(fsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.XSP_IO_ERROR_SERVER_SIDE);
                      return false;
                // Authentication, password, internal, suspension, expiry, quota and
                // deleted-machine codes go to ErrorOccurredInner with the server's message, not to
                // the file completion callback.
                case LanreNor.DalvoniaErrorCodes.XSP_AUTHENTICATION_FAILURE:
                      _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_AUTHENTICATION_FAILURE, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_INVALID_PASSWORD:
                      _logger.LogToFile("     XspManager ploadChunks InvalidPassword (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INVALID_PASSWORD, errorMessage);
                      return false;
                // Access denied is handled like the IO error above, as a failed completion of this
                // one file.
                case LanreNor.DalvoniaErrorCodes.XSP_ACCESS_DENIED_SERVER_SIDE:
                      _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      UploadCompleteInner(fsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.XSP_ACCESS_DENIED_SERVER_SIDE);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION:
                      _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_SUSPENDED:
                      _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_SUSPENDED, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_SUSPENDED:
                      _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_SUSPENDED, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_USER_SUSPENDED:
                      _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_USER_SUSPENDED, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_EXPIRED:
                      _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_EXPIRED, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_QUOTA_EXCEEDED:
                      _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_QUOTA_EXCEEDED, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_DELETED_MACHINE:
                      _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_DELETED_MACHINE, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_USER_QUOTA_EXCEEDED:
                      _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      // enumErrorCode equals the case label here, so forwarding it raises the same
                      // code as the explicit cases above.
                      ErrorOccurredInner(enumErrorCode, errorMessage);
                      return false;
                case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_QUOTA_EXCEEDED:
                      _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      ErrorOccurredInner(enumErrorCode, errorMessage);
                      return false;
                // A dedup hit is handled like a finished upload: CI_OK is reported and the state
                // files are deleted. fsSource is not closed on this path, unlike the last-chunk
                // success path.
                case LanreNor.DalvoniaErrorCodes.DEDUP_FILE_EXISTS:
                      _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      UploadCompleteInner(fsFile.fileSource, true, LanreNor.DalvoniaErrorCodes.CI_OK);
                      OntheflyZipStream.vDeleteStateFilesOnComplete(fsFile.fileSource);
                      return false;
                // An aborted file is reported as a failed completion carrying CI_FILE_ABORTED. The
                // log line is written after the callback.
                case LanreNor.DalvoniaErrorCodes.CI_FILE_ABORTED:
                      UploadCompleteInner(fsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.CI_FILE_ABORTED);
                      _logger.LogToFile("     XspManager UploadChunks FileAborted ... ", LogActionStatus.Error, LogActionType.Error);
                      return false;
                // An upload ID the server does not recognise ends this file as a failed completion
                // with that code.
                case LanreNor.DalvoniaErrorCodes.XSP_TRYING_TO_UPLOAD_WITH_UPLOAD_ID_FIRST_TIME:
                      _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.Error, LogActionType.Error);
                      UploadCompleteInner(fsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.XSP_TRYING_TO_UPLOAD_WITH_UPLOAD_ID_FIRST_TIME);
                      return false;
                // A checksum error is raised through ErrorOccurredInner with no log line of its
                // own.
                case LanreNor.DalvoniaErrorCodes.XSP_INVALID_CHECKSUM_ERROR:
                      ErrorOccurredInner(enumErrorCode, errorMessage);
                      return false;
                // A pause is only logged. No callback is raised and false stops further chunks, so
                // the file is left neither completed nor failed.
                case LanreNor.DalvoniaErrorCodes.CI_FILE_PAUSED:
                      _logger.LogToFile("     XspManager UploadChunks FilePaused ... ", LogActionStatus.Error, LogActionType.Error);
                    return false;
                // Any other code, including values not listed above, is forwarded unchanged to
                // ErrorOccurredInner.
                default:
                      _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.Error, LogActionType.Error);
                    ErrorOccurredInner(enumErrorCode, errorMessage);
                    return false;
            }
        }
        #region Upload Multi Filles
        /// <summary>
        /// This Function is Uploading multiple files in the same packet.
        /// </summary>
        public void UploadMultiFiles(string serverName, string userName, string password, string machineName, string GUID,
                                     int maxFilestoUpload, int bufferSize, GSFile[] gsFiles, string sMachineID, string sUserID)
        {
            // Clearing the abort flag first means an abort left over from an earlier operation
            // does not end this batch at once. The call runs on the caller's thread and returns
            // only when the whole batch, including any retries, has finished.
            _abortSignal = false;
            SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, 0, sMachineID, sUserID);
        }

        /// <summary>
        /// Sends the whole batch in one attempt and may call itself with tries + 1 to retry. Each
        /// nested call runs the full flow again, recomputing the timestamp and body. sslChange is
        /// true only when this attempt follows a switch from http to https after a connection
        /// failure. In that case a response that reaches the header handling stores the forced-SSL
        /// marker through Settings.
        /// </summary>
        private void SendFullFilesThread(string serverName, string userName, string password, string machineName, string GUID, int maxFilestoUpload, int bufferSize, GSFile[] gsFiles, int tries, string sMachineID, string sUserID, bool sslChange = false)
        {
            _logger.LogToFile("     XspManager Upload Full Files", LogActionStatus.Progress, LogActionType.Informational);
            _logger.LogToFile("     XspManager Upload Full Files # of files: " + gsFiles.Length.ToString(), LogActionStatus.Progress, LogActionType.Informational);
            _logger.LogToFile("     XspManager Upload Full Files URI: " + serverName, LogActionStatus.Error, LogActionType.Debug);

            //force check for SSL
            if (serverName.StartsWith("http://"))
            {
                if (Settings.GetInstance().IsForcedSSL())
                {
                    serverName = serverName.Replace("http://", "https://");
                }
            }            
            
            // Declared outside the try so the finally block can release the reference on every
            // exit path, including the early return on abort.
            byte[] buff = null;
            try
            {
                // One timestamp per attempt feeds both the TimeStamp header and the SH1 value in
                // the Password header, so each retry sends a fresh pair.
                string timeDifference = this.GetTimeStamp();
                // The first file's source path becomes the single progress label for the whole
                // batch.
                string filenameToUpload = null;
                bool firstTime = true;
                // These arrays run parallel to gsFiles, index for index. fileErrors holds source
                // paths. completeList and errorCodes are filled from the server's reply.
                // checksumList is passed on as all zeros.
                string[] fileErrors = new string[gsFiles.Length];
                bool[] completeList = new bool[gsFiles.Length];
                LanreNor.DalvoniaErrorCodes[] errorCodes = new LanreNor.DalvoniaErrorCodes[gsFiles.Length];
                int[] checksumList = new int[gsFiles.Length];
                int fileCounter = 0;
                GSFile[] gsfUploadfiles = new GSFile[gsFiles.Length];
                int totalLength = 0;
                // Each file is opened only to read its length. The descriptor gets an empty
                // content array, a destination converted by LinuxToWindows, and an offset equal to
                // the running total, which is its start within the data that follows the manifest.
                // For example, sizes 100, 250 and 40 give offsets 0, 100 and 350 and a totalLength
                // of 390.
                foreach (GSFile gsf in gsFiles)
                {
                    if (firstTime)
                    {
                        filenameToUpload = gsf.fileSource;
                        firstTime = false;
                    }
                    // A missing or locked file throws an IOException here. That is caught by the
                    // outer handler and reported as XSP_IO_ERROR_SERVER_SIDE, with no retry.
                    FileStream fs = new FileStream(gsf.fileSource, FileMode.Open, FileAccess.Read);
                    byte[] fileBack = new byte[0];
                    GSFile gsFile = new GSFile(gsf.fileSource, LinuxToWindows(gsf.fileDestination), fs.Length, fileBack,
                                                gsf.isSystemFile, totalLength, 0, gsf.fileHash, gsf.fileCost, gsf.fileUnCompressedSize, gsf.fileCompressedSize,
                                                    gsf.lModificationDate, gsf.IsThumbnail, gsf.nFileFlags, gsf.smallThumbHash, gsf.exifDataAsXML, gsf.nFilesAttributes,
                                                        gsf.largeThumbHash, string.Empty, string.Empty, string.Empty);
                    gsfUploadfiles[fileCounter] = gsFile;
                    totalLength += (int)(fs.Length);
                    fileErrors[fileCounter] = gsf.fileSource;
                    fileCounter++;
                    fs.Close();
                }
                    
                // The body begins with an XML declaration followed by the manifest that
                // ManualSerialization builds from the descriptors.
                string filesToUpload = string.Empty;
                filesToUpload = @"<?xml version='1.0' encoding='utf-8'?>";
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder Start", LogActionStatus.Progress, LogActionType.Debug);
                filesToUpload += ManualSerialization(gsfUploadfiles);
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder End", LogActionStatus.Progress, LogActionType.Debug);
                _logger.LogToFile("     XspManager Upload Full Files filesToUpload/Serialized: " + filesToUpload.ToString(), LogActionStatus.Progress, LogActionType.Debug);
                // The whole body is built in memory. Its length is the UTF-8 manifest bytes plus
                // every file's full content.
                Stream ft_stream = new MemoryStream();

                // The manifest is measured in UTF-8 bytes, not characters. That byte count goes
                // into the FilesXMLLength header, since a non-ASCII character takes more than one
                // byte.
                byte[] bytes = new UTF8Encoding().GetBytes(filesToUpload.ToString());
                ft_stream.Write(bytes, 0, bytes.Length);
                // File contents are appended in gsFiles order, the same order used for the offsets
                // above. As a result, each file's bytes start at the manifest length plus its
                // offset.
                foreach (GSFile gsf in gsFiles)
                {
                    byte[] file2Byte = ConvFileToByte(gsf.fileSource);
                    ft_stream.Write(file2Byte, 0, file2Byte.Length);
                }
                
                Uri ur = new Uri(serverName);

                // The request is built per attempt from the possibly rewritten serverName, with
                // its timeout from GetRequestTimeout(0).
                HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(ur);
                myHttpWebRequest.Method = "POST";
                myHttpWebRequest.Timeout = GetRequestTimeout(0);
                myHttpWebRequest.Headers.Add("Email", userName);
                // The Password header is computed by SH1 from the user name, the password and this
                // attempt's timestamp.
                myHttpWebRequest.Headers.Add("Password", SH1(userName, password, timeDifference));
                myHttpWebRequest.Headers.Add("FilesXMLLength", bytes.Length.ToString());
                myHttpWebRequest.Headers.Add("machineName", machineName);
                myHttpWebRequest.Headers.Add("MachineGUID", GUID);
                myHttpWebRequest.Headers.Add("TimeStamp", timeDifference);

                // Only the first file's IsThumbnail decides the Action for the whole batch. Its
                // exifDataAsXML alone is sent, Base64-encoded by sEncodeBase64, when it is not
                // empty.
                if (!gsFiles[0].IsThumbnail)
                {
                    myHttpWebRequest.Headers.Add("Action", "PutFullFiles");
                }
                else
                {
                    myHttpWebRequest.Headers.Add("Action", "UploadThumbs");

                    string exifDataAsXML = gsFiles[0].exifDataAsXML;
                    if (!string.IsNullOrEmpty(exifDataAsXML))
                    {
                        myHttpWebRequest.Headers.Add("Exif64", sEncodeBase64(exifDataAsXML));
                    }
                }

                myHttpWebRequest.Headers.Add("UserID", sUserID);
                myHttpWebRequest.Headers.Add("MachineID", sMachineID);

                myHttpWebRequest.ContentType = "application/octet-stream";
                myHttpWebRequest.KeepAlive = true;
                myHttpWebRequest.Accept = "*/*";
                myHttpWebRequest.UserAgent = this._userAgent;
                // The buffer is as large as the whole body, but each read below fills at most
                // bufferSize bytes of it.
                buff = new byte[ft_stream.Length];

                try
                {
                    ft_stream.Position = 0;
                    int bytesRead = 0;
                    int allBytes = 0;
                    int count = bufferSize;
                    long bytecounter = 0;
                    long bytecounter2 = 0;
                    // The first block is the whole body when bufferSize exceeds it, and otherwise
                    // bufferSize bytes. For example, a 10,000-byte body with a bufferSize of 4096
                    // reads 4096 bytes.
                    if (count > buff.Length)
                        bytesRead = ft_stream.Read(buff, 0, buff.Length);
                    else
                    {
                        ft_stream.Position = 0;
                        bytesRead = ft_stream.Read(buff, 0, count);
                    }
                    long allFileLenth = ft_stream.Length;
                    long totalCount = ft_stream.Length;
                    using (Stream rs = myHttpWebRequest.GetRequestStream())
                    {
                        int Total = 0;
                        // Each pass writes the block already read, subtracts it from the remaining
                        // count, then reads the next block. The size of that next read is the size
                        // of the last read. Traced with 10,000 bytes and 4096: write 4096,
                        // remaining 5904; write 4096, remaining 1808, and the next read returns
                        // 1808; write 1808, remaining 0, and the loop ends. An empty body never
                        // enters the loop.
                        while (allFileLenth != 0)
                        {
                            rs.Write(buff, 0, bytesRead);
                            allBytes += bytesRead;
                            allFileLenth = allFileLenth - bytesRead;
                            bytesRead = ft_stream.Read(buff, 0, bytesRead);
                            // bytecounter2 stays zero, so bytecounter is simply the number of
                            // bytes written so far.
                            bytecounter = bytecounter2 + allBytes;
                            Total = Total + bytesRead;

                            // Progress is reported only when another block was read, with the
                            // count already written. In the trace above it reports 4096 and 8192
                            // of 10,000, and the final write raises no report.
                            if (bytesRead > 0)
                            {
                                UploadProgressInner.Invoke(filenameToUpload, bytecounter, totalCount, gsFiles.Length, bytesRead, false);
                            }

                            //throttlecounter
                            ThrottleInner.Invoke();

                            // Returning here disposes the request stream through the using block
                            // without reading a response. No completion or error callback is
                            // raised, and the finally block still runs.
                            if (_abortSignal)
                            {
                                return;
                            }
                        }
                    }
                    
                    ft_stream.Close();
                    
                    _logger.LogToFile("     XspManager UploadFullFiles Start waitting Response", LogActionStatus.Progress, LogActionType.Debug);
                    string responseFromServer = "";
                    WebHeaderCollection headers;
                    // With HttpWebRequest, a non-success HTTP status throws a WebException from
                    // GetResponse. That is handled by the retrying catch below.
                    using (HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
                    {
                        _logger.LogToFile("     XspManager UploadFullFiles End waitting Response", LogActionStatus.Progress, LogActionType.Debug);
                        headers = myHttpWebResponse.Headers;
                        using (Stream myStreamResponse = myHttpWebResponse.GetResponseStream())
                        {
                            // The whole response body is read as UTF-8 text. It stays null if
                            // there is no response stream.
                            responseFromServer = null;
                            if (myStreamResponse != null)
                            {
                                using (StreamReader fileResponse = new StreamReader(myStreamResponse, Encoding.UTF8))
                                {
                                    responseFromServer = fileResponse.ReadToEnd();
                                    fileResponse.Close();
                                }
   
                                myStreamResponse.Close();
                            }
                        }
                        myHttpWebResponse.Close();
                    }
                    
                    // A missing header collection is turned into a WebException, so it takes the
                    // same retry path as a connection failure.
                    if (headers == null)
                    {
                        throw new WebException("Failed fetching response headers");
                    }
                    string errorMessage = string.Empty;
                    // errorMessage is read only when the body is non-empty. Otherwise it stays an
                    // empty string for the error callbacks.
                    if (!string.IsNullOrEmpty(responseFromServer))
                    {
                        try
                        {
                            errorMessage = headers["errorMessage"];
                        }
                        catch (Exception) { }
                    }
                    string errorCode = headers["errorCode"];
                    string serviceTimeDiff = string.Empty;
                    XmlDocument FilesWNErrors = new XmlDocument();
                    // Convert.ToInt32 returns 0 for a null string, so a missing errorCode header
                    // compares as success here. A non-numeric value throws FormatException, which
                    // the general catch reports as XSP_INTERNAL_WEB_EXCEPTION.
                    if (Convert.ToInt32(errorCode) == 0 && !string.IsNullOrEmpty(responseFromServer))
                    {
                        try
                        {
                            // Only the text before the first blank line (CRLF CRLF) is parsed as
                            // XML. If parsing fails, it is logged and FilesWNErrors stays empty,
                            // giving zero File elements below.
                            string[] delimiters = { "\r\n\r\n" };
                            string[] strArray2 = null;
                            strArray2 = responseFromServer.Split(delimiters, StringSplitOptions.None);
                            FilesWNErrors.LoadXml(strArray2[0]);
                        }
                        catch (Exception e)
                        {
                            _logger.LogToFile("     XspManager UploadFullFiles Error while reading Deleted Files : " + e.Message, LogActionStatus.Progress, LogActionType.Debug);
                        }
                    }
                    
                    try
                    {
                        // UserFlags is parsed as an int and raised with BeginInvoke, so the
                        // handler runs asynchronously and does not hold up the upload. A bad value
                        // or a handler failure at this step is swallowed by the empty catch.
                        if (headers["UserFlags"] != null)
                        {
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + headers["UserFlags"].ToString(), LogActionStatus.Error, LogActionType.Error);
                            UserFlagsEventInner.BeginInvoke(int.Parse(headers["UserFlags"].ToString()), null, null);
                        }
                        else
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.Error, LogActionType.Error);
                    }
                    catch
                    {
                    }
                    
                    // TimeDifference is kept so the invalid-timestamp case can pass it to
                    // FixTimeStamp.
                    if (headers["TimeDifference"] != null)
                    {
                        serviceTimeDiff = headers["TimeDifference"];
                    }
                    // Reaching this point means the attempt that switched to https got a response,
                    // so the forced-SSL marker is written.
                    if (sslChange)
                    {
                        Settings.GetInstance().CreateForcedSSLMarker();
                    }

                    try
                    {
                        // A failure while reading machine information from the headers is logged
                        // and does not stop result handling.
                        ParseMachineInfo(headers);
                    }
                    catch (Exception e)
                    {
                        _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + e.Message, LogActionStatus.Error, LogActionType.Error);
                    }
                    
                    // A missing errorCode raises XSP_INTERNAL_WEB_EXCEPTION here. Processing then
                    // goes on, and the null value still counts as 0 in the check below.
                    if (errorCode != null)
                    {
                        _logger.LogToFile("     XspManager Upload Full Files ReturedErrorCode: " + errorCode.ToString(), LogActionStatus.Error, LogActionType.Debug);
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager Upload Full Files Missing ErrorCode From XSP Server.", LogActionStatus.Error, LogActionType.Debug);
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION, "Missing ErrorCode From XSP Server.");
                    }

                    // The i-th File element belongs to the i-th file in gsFiles, and its text is
                    // that file's result code. For example, "<File>0</File><File>5</File>" marks
                    // the first file complete and the second not. Entries without a matching
                    // element keep their default values. More elements than files throw, which the
                    // general catch reports.
                    if (Convert.ToInt32(errorCode) == 0)
                    {
                        int fileCount = FilesWNErrors.GetElementsByTagName("File").Count;
                        for (int i = 0; i < fileCount; i++)
                        {
                            if (Convert.ToInt32(FilesWNErrors.GetElementsByTagName("File")[i].InnerText.Trim()) == 0)
                            {
                                completeList[i] = true;
                            }
                            else
                            {
                                completeList[i] = false;
                            }
                            // The same element text is parsed a second time and stored as the
                            // file's error code, so a 0 is stored as the enum value 0.
                            errorCodes[i] = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(FilesWNErrors.GetElementsByTagName("File")[i].InnerText.Trim());
                        }
                        UploadMultiFilesCompleteInner(fileErrors, completeList, errorCodes, checksumList);
                        return;
                    }
                    // A non-zero batch code means no per-file results are reported. Most codes are
                    // passed to ErrorOccurredInner along with the server's message.
                    switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(errorCode))
                    {
                        case LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION:
                            _logger.LogToFile("     XspManager Upload Full Files Internal Exeption (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_AUTHENTICATION_FAILURE:
                            _logger.LogToFile("     XspManager Upload Full Files AuthenticationError (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_AUTHENTICATION_FAILURE, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_INVALID_PASSWORD:
                            _logger.LogToFile("     XspManager Upload Full Files InvalidPassword (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INVALID_PASSWORD, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_QUOTA_EXCEEDED:
                            _logger.LogToFile("     XspManager Upload Full Files MachineQuotaExceeded (Server Side)", LogActionStatus.Error, LogActionType.Error);                
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_QUOTA_EXCEEDED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_SUSPENDED:
                            _logger.LogToFile("     XspManager Upload Full Files MachineSuspended (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_SUSPENDED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_SUSPENDED:
                            _logger.LogToFile("     XspManager Upload Full Files AccountSuspended (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_SUSPENDED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_USER_SUSPENDED:
                            _logger.LogToFile("     XspManager Upload Full Files UserSuspended (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_USER_SUSPENDED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_EXPIRED:
                            _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_EXPIRED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_USER_QUOTA_EXCEEDED:
                            _logger.LogToFile("     XspManager Upload Full Files UserQuotaExceeded (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_USER_QUOTA_EXCEEDED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_QUOTA_EXCEEDED:
                            _logger.LogToFile("     XspManager Upload Full Files AccountQuotaExceeded (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_QUOTA_EXCEEDED, errorMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_DELETED_MACHINE:
                            _logger.LogToFile("     XspManager Upload Full Files DeletedMachine (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_DELETED_MACHINE, errorMessage);
                            break;

                        // FixTimeStamp adjusts the local time offset from the server's
                        // TimeDifference before the retry recomputes the timestamp. Retries go on
                        // while tries <= _maxNumberToTry. With a value of 3, attempts run with
                        // tries 0 through 4 before the error is raised. The retry passes no
                        // sslChange, so it defaults to false.
                        case LanreNor.DalvoniaErrorCodes.XSP_INVALID_TIMESTAMP:
                            _logger.LogToFile("     XspManager Upload Full Files InvalidTimeStamp (Server Side)", LogActionStatus.Error, LogActionType.Error);
                            FixTimeStamp(serviceTimeDiff, _TempFolder);
                            if (tries <= _maxNumberToTry)
                            {
                                SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID);
                            }
                            else
                            {
                                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INVALID_TIMESTAMP, errorMessage);
                            }
                            break;

                        // Unknown non-zero codes are forwarded as they are, cast from the header's
                        // integer value.
                        default:
                            _logger.LogToFile("     XspManager Upload Full Files Default Case (Server Side): " + errorCode.ToString(), LogActionStatus.Error, LogActionType.Error);
                            ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                            break;
                    }
                }
                catch (System.IO.IOException e)
                {
                    if (myHttpWebRequest != null)
                        myHttpWebRequest.Abort();
                    _logger.LogToFile("     XspManager Upload Full Files:" + e.Message, LogActionStatus.Error, LogActionType.Exception);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_IO_ERROR_SERVER_SIDE, e.Message.ToString());
                }
                catch (WebException e)
                {
                    myHttpWebRequest.Abort();
                    _logger.LogToFile("     XspManager Upload Full Files:" + e.Message, LogActionStatus.Error, LogActionType.Exception);
                    
                    #region WebException
                    bool retryWithSSLChange = false;
                    _logger.LogException("Exception Status: " + e.Status);
                    if (e.Status == WebExceptionStatus.Timeout ||
                        e.Status == WebExceptionStatus.ConnectionClosed ||
                        e.Status == WebExceptionStatus.KeepAliveFailure)
                    {
                        if (serverName.StartsWith("http://"))
                        {
                            serverName = serverName.Replace("http://", "https://");
                            ur = new Uri(serverName);
                            retryWithSSLChange = true;
                        }
                    }
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogToFile("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), LogActionStatus.Error, LogActionType.Exception);
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, retryWithSSLChange);
                    }
                    else
                    {
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_CANNOT_CONNECT_TO_HOST, e.Message.ToString());
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    myHttpWebRequest.Abort();
                    _logger.LogToFile("     XspManager Upload Full Files:" + e.Message, LogActionStatus.Error, LogActionType.Exception);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION, e.Message.ToString());
                }
            }
            catch (System.IO.IOException e)
            {
                // The outer handlers cover failures before or outside the streaming block, such as
                // opening a source file or serializing the manifest. They map errors the same way
                // as the inner handlers, but have no request to abort.
                _logger.LogToFile("     XspManager Upload Full Files:" + e.Message, LogActionStatus.Error, LogActionType.Exception);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_IO_ERROR_SERVER_SIDE, e.Message.ToString());
            }
            catch (WebException e)
            {
                _logger.LogToFile("     XspManager Upload Full Files:" + e.Message, LogActionStatus.Error, LogActionType.Exception);

                #region WebException
                // Same status checks and retry rule as the inner WebException handler. The retry
                // rebuilds the request from the updated serverName.
                bool retryWithSSLChange = false;
                _logger.LogException("Exception Status: " + e.Status);
                if (e.Status == WebExceptionStatus.Timeout ||
                    e.Status == WebExceptionStatus.ConnectionClosed ||
                    e.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        retryWithSSLChange = true;
                    }
                }
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogToFile("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), LogActionStatus.Error, LogActionType.Exception);
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, retryWithSSLChange);
                }
                else
                {
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_CANNOT_CONNECT_TO_HOST, e.Message.ToString());
                }
                #endregion
            }
            catch (Exception e)
            {
                _logger.LogToFile("     XspManager Upload Full Files:" + e.Message, LogActionStatus.Error, LogActionType.Exception);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_WEB_EXCEPTION, e.Message.ToString());
            }
            finally
            {
                // Runs on every exit, including the abort return and after nested retries, each of
                // which runs its own finally. It drops the body buffer and forces a collection,
                // since that buffer can be as large as the whole batch.
                if (buff != null)
                    buff = null;

                GC.Collect();
            }
        }
        #endregion
        #region Normal File Download
        /// <summary>
        /// Clears the shared abort flag and starts the download with a try count of zero.
        /// int.MaxValue is passed in the chunk-size position. sUserID and sMachineID are passed in
        /// the same order this method receives them.
        /// </summary>
        public void GetNormalFiles(string serverPageName, string userName, string password,
                               string machineName, string GUID, Dictionary<string, string> files,
                               int chunkSize, long fileSize, long offset, int bufferSize, string fileHash, long fileCompressedSize, long fileUnCompressedSize, string sUserID, string sMachineID)
        {
            _abortSignal = false;
            GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, int.MaxValue, fileSize, offset, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, 0, sUserID, sMachineID);
        }
        #endregion
    }
}
