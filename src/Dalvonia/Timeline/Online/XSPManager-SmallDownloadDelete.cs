/*
 * Downloads a batch of small files from an XSP server in a single POST, and deletes files on that
 * server, as part of XSPManager. GetSmallFilesThread builds an XML list of the requested files and
 * posts it with credential headers. It reads the whole response body into memory and splits it at
 * the first blank line into an XML manifest and a block of concatenated file bytes, then writes
 * each successful file to disk. DeleteFiles posts an XML list of paths and turns the errorCode
 * response header into a completion or error callback. Both methods retry by calling themselves
 * with tries + 1, either after FixTimeStamp on a timestamp mismatch or after a 5 second sleep on a
 * network failure. Once tries exceeds _maxNumberToTry, they report through ErrorOccurredInner
 * instead.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Threading;
using LanreNor;
using System.Web.Services;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using JalteTra;
using System.Linq;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /*##############################################(XSP-SMALL-FILES)##############################################*/
        private void GetSmallFilesThread(string serverName, string userName, string password, string machineName, string GUID, GSFile[] gsFiles, int tries, string sUserID, string sMachineID)
        {
            // These entry logs run before the try block, so a null gsFiles throws here and reaches
            // the caller rather than being reported through ErrorOccurredInner.
            _logger.LogToFile("     XspManager Download Full Files", LogActionStatus.Info, LogActionType.Debug);
            _logger.LogToFile("     XspManager Download Full Files URI: " + serverName, LogActionStatus.Complete, LogActionType.Debug);
            _logger.LogToFile("     XspManager Download Full Files # of Files: " + gsFiles.Length.ToString(), LogActionStatus.Complete, LogActionType.Debug);

            // Declared outside the try so the WebException handler at the bottom can abort a
            // request that was already created when the failure happened.
            HttpWebRequest request = null;
            try
            {
                //==========================================================
                string timeStamp = GetTimeStamp();
                // fileSource and fileDestination are filled in the same order as gsFiles. Later,
                // fileDestination is indexed by the manifest position k, which pairs the k-th
                // returned entry with the k-th requested destination.
                string[] fileSource = new string[gsFiles.Length];
                string[] fileDestination = new string[gsFiles.Length];
                // i and j always advance together, so both arrays stay aligned with gsFiles.
                int i = 0;
                int j = 0;
                // Holds the first file's destination only; it labels the whole batch in progress
                // and abort callbacks.
                string destination = null;
                string fileNames = string.Empty;
                foreach (GSFile gsFile in gsFiles)
                {
                    // Only the first entry sets destination; later entries leave it unchanged.
                    if (destination == null)
                    {
                        destination = gsFile.fileDestination;
                    }
                    fileSource[i] = gsFile.fileSource;
                    fileDestination[j] = gsFile.fileDestination;
                    // Each requested file becomes one File element. Paths pass through
                    // LinuxToWindows, and every value passes through XmlConvert.EncodeLocalName,
                    // which rewrites characters not allowed in XML names as _xHHHH_ escapes; for
                    // example, a space in a path is sent as _x0020_. With an empty gsFiles the
                    // list stays empty and the body is just an empty Files element.
                    fileNames =
                        (fileNames + "<File>" +
                        "<Source>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileSource.ToString())) + "</Source>" +
                        "<Destination>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileDestination.ToString())) + "</Destination>" +
                        "<FileHash>" + XmlConvert.EncodeLocalName(gsFile.fileHash.ToString()) + "</FileHash>" +
                        "<fileCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileCompressedSize.ToString()) + "</fileCompressedSize>" +
                        "<fileUnCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileUnCompressedSize.ToString()) + "</fileUnCompressedSize>" +
                        "</File>");
                    i++;
                    j++;
                }
                //==========================================================


                StringBuilder s = new StringBuilder();
                // The body is the XML declaration followed by one Files root that wraps the
                // concatenated File elements.
                s.Append("<?xml version='1.0' encoding='utf-8'?>");

                //==========================XML STRUCT==========================
                s.Append("<Files>" + fileNames + "</Files>");
                //==============================================================

                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Complete, LogActionType.Debug);
                // Logs the full request body, including every path and hash, at debug level.
                _logger.LogToFile("     XspManager Download Full Files XML Cliend to Server: " + s.ToString(), LogActionStatus.Complete, LogActionType.Debug);
                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Complete, LogActionType.Debug);

                //converting to byte array
                byte[] paramsByte = Encoding.UTF8.GetBytes(s.ToString());

                //create HttpWebrequest
                request = (HttpWebRequest)HttpWebRequest.Create(serverName);
                // GetRequestTimeout(0) sets HttpWebRequest.Timeout, which covers GetRequestStream
                // and GetResponse. The individual Read calls in the loop below fall under
                // ReadWriteTimeout instead.
                request.Accept = "*/*";
                request.Timeout = GetRequestTimeout(0);
                //Sample headers
                request.Headers.Add("userName", userName);
                // The password header is SH1's result over the user name, password and timeStamp.
                // The same timeStamp value is sent in its own header below, so both must come from
                // the one GetTimeStamp call made above.
                request.Headers.Add("passWord", SH1(userName, password, timeStamp));
                request.Headers.Add("machineName", machineName);
                request.Headers.Add("GUID", GUID);
                request.Headers.Add("BuildNumber", _BuildNumber.ToString());
                request.Headers.Add("timeStamp", timeStamp);
                request.Headers.Add("UserID", sUserID);
                request.Headers.Add("MachineID", sMachineID);
                // Action names the server operation requested by this POST; DeleteFiles sends
                // Delete in the same header.
                request.Headers.Add("Action", "DownloadMultipleFile");

                request.Method = "POST"; // for posting data
                // ContentLength must be set before GetRequestStream and must equal the number of
                // UTF-8 bytes written, not the character count of the XML string.
                request.ContentLength = paramsByte.Length;

                request.Headers.Add("SOAPAction", "DorteDor/GetFiles");
                request.ContentType = "text/xml";
                request.UserAgent = _userAgent;
                request.Headers.Add("Accept-Language", "en-us");
                //===========================(OUTPUT).=========================
                //writing data to stream
                try
                {
                    // Writes the whole encoded body in one call before waiting for the response.
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(paramsByte, 0, paramsByte.Length);

                    _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.Info, LogActionType.Process);
                    // GetResponse throws WebException for connection failures, timeouts and
                    // non-success HTTP statuses. These are caught by the outermost handler, which
                    // retries.
                    var response = (HttpWebResponse)request.GetResponse();

                    try
                    {
                        _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.Info, LogActionType.Process);
                        //================ Start (Calculate the Speed) ================
                        WebHeaderCollection myWebHeaderCollection = response.Headers;
                        // Get the content length from the response.
                        string strResponseContentLength = myWebHeaderCollection["Content-Length"];
                        // Content-Length sets both the buffer size and the number of bytes to
                        // read. If the header is absent, Convert.ToInt32(null) returns 0, so the
                        // read loop is skipped and the manifest search below finds nothing.
                        int countResponse = Convert.ToInt32(strResponseContentLength);

                        int bytesSize = 0;
                        int bytesRead = 0;
                        int dataPointer = 0;
                        // chunk is the largest amount asked of each Read. It is shrunk to the
                        // remaining byte count so a read never runs past the end of ByteData.
                        int chunk = 4096;
                        long time2 = 0;
                        long time1 = 0;
                        // The entire response body, manifest and file data together, is buffered
                        // in memory at its declared size.
                        byte[] ByteData = new byte[Convert.ToInt32(strResponseContentLength)];
                        // For a 1000-byte response, chunk starts at 1000 instead of 4096.
                        if (Convert.ToInt32(strResponseContentLength) < chunk)
                            chunk = Convert.ToInt32(strResponseContentLength);
                        //================ End(Calculate the Speed) ================

                        //read response stream.
                        Stream responseStream = response.GetResponseStream();

                        try
                        {
                            // Loops until every declared byte has arrived. Each Read may return
                            // fewer bytes than chunk, so the counters below advance by the actual
                            // count.
                            while (countResponse != 0)
                            {
                                try
                                {
                                    // Reads into ByteData at dataPointer. A zero return means the
                                    // stream ended before Content-Length bytes arrived, and it is
                                    // turned into an IOException so the retry path below handles
                                    // it like a network read failure.
                                    bytesSize = responseStream.Read(ByteData, dataPointer, chunk);
                                    if (bytesSize == 0)
                                        throw new IOException("Connection closed before all response bytes were received.");
                                }
                                #region----<  Catch IOException  >----
                                catch (IOException ioex)
                                {
                                    //Stream Error =================================
                                    responseStream.Close();
                                    //Request Error ================================
                                    if (request != null)
                                    {
                                        // Aborting the request releases the connection before the
                                        // retry opens a new one.
                                        request.Abort();
                                    }
                                    _logger.LogToFile("     XspManager Download Full Files IOException: " + ioex.Message, LogActionStatus.Error, LogActionType.Exception);
                                    //Number of Tries =======================================================
                                    if (tries <= XSPManager._maxNumberToTry)
                                    {
                                        // Retries by recursion: after a 5 second pause the whole
                                        // request is built and sent again with tries + 1, and this
                                        // call then returns. Attempts continue until tries exceeds
                                        // _maxNumberToTry, and only then is
                                        // ZL_ERROR_CLIENT_WEB_EXCEPTION reported.
                                        _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries, LogActionStatus.Complete, LogActionType.Exception);
                                        System.Threading.Thread.Sleep(5000);
                                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                                    }
                                    else
                                    {
                                        //about (System.Net.WebException) or (Error Sending/Receiving)
                                        ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WEB_EXCEPTION, ioex.Message);
                                    }
                                    //=======================================================
                                    return;
                                }
                                #endregion----<  Catch IOException  >----

                                // bytesRead and dataPointer count bytes received so far, and
                                // countResponse counts bytes still expected. For Content-Length
                                // 10000 the reads ask for 4096, then 4096, then chunk drops to the
                                // remaining 1808 for the final read.
                                bytesRead += bytesSize;
                                dataPointer += bytesSize;
                                countResponse -= bytesSize;
                                if (countResponse < chunk)
                                    chunk = countResponse;

                                #region =========== Throttle Speed ==========
                                DateTime t1 = new DateTime(0);
                                // time2 stays 0 here, so time1 equals bytesRead, the running total
                                // passed to the progress callback.
                                time1 = time2 + bytesRead;
                                #endregion ========================================

                                #region ---- Announce Progress Bar and Stop Point
                                // Reports the batch label, bytes received so far, the total from
                                // Content-Length, the number of requested files and the size of
                                // the latest read.
                                DownloadProgressInner(
                                            destination,
                                            time1,
                                            (Int64)Convert.ToInt32(strResponseContentLength),
                                            fileSource.Length,
                                            bytesSize,
                                            false);
                                // ThrottleInner runs after every chunk, and the abort flag is
                                // checked right after it, so an abort takes effect only between
                                // reads.
                                ThrottleInner();
                                // _abortSignal is a static field shared by every XSPManager
                                // instance. When it is set, reading stops, nothing is written to
                                // disk, and DownloadAbortedInner is raised instead of the
                                // completion callback.
                                if (XSPManager._abortSignal)
                                {
                                    responseStream.Close();
                                    _logger.LogToFile("     XspManager DownloadFullFiles User Abort", LogActionStatus.Complete, LogActionType.Debug);
                                    DownloadAbortedInner(destination);
                                    return;
                                }
                                #endregion ---- Announce Progress Bar and Stop Point
                            }
                            // The stream is closed here on normal completion and disposed again in
                            // the finally block; a second close on a Stream has no further effect.
                            if (responseStream != null)
                                responseStream.Close();
                        }
                        finally
                        {
                            // The finally also covers the return paths inside the loop, so the
                            // response stream is released on abort and on read failure.
                            if (responseStream != null)
                                ((IDisposable)responseStream).Dispose();
                        }
                        //==========================Output====================
                        WebHeaderCollection myResponseHeader = response.Headers;

                        // The outcome comes from the errorCode header, which is only examined
                        // after the full body has been read.
                        int errorCode = 0;
                        string timeDifference = string.Empty;
                        // A response without an errorCode header is treated as a failure even when
                        // every byte arrived.
                        if (myResponseHeader["errorCode"] == null)
                        {
                            ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, "Missing ErrorCode From XSP Server.");
                            return;
                        }
                        else
                        {
                            // A non-numeric errorCode makes Convert.ToInt32 throw a
                            // FormatException. Nothing in between catches it, so it ends up in the
                            // outermost general handler as ZL_EXCEPTION_UNDESRIABLE_ERROR.
                            errorCode = Convert.ToInt32(myResponseHeader["errorCode"].ToString());
                        }

                        // errorMessage must also be present; if it is null, ToString throws and
                        // the general handler reports the download as failed.
                        string errorMessage = myResponseHeader["errorMessage"].ToString();


                        string returnedCode = errorCode.ToString();

                        // TimeDifference is optional and stays empty when absent. It is only used
                        // in the timestamp-out-of-range case.
                        if (myResponseHeader["TimeDifference"] != null)
                        {
                            timeDifference = myResponseHeader["TimeDifference"].ToString();
                        }

                        // Only the presence of the MachineStatus header is checked; the callback
                        // receives a default MachineStatusInfo, not a parsed value.
                        if (myResponseHeader["MachineStatus"] != null)
                        {
                            MachineStatusInfoInner(default(MachineStatusInfo));
                        }

                        // The header value round-trips int to string to int before being switched
                        // on as a DalvoniaErrorCodes value.
                        switch ((DalvoniaErrorCodes)Convert.ToInt32(returnedCode))
                        {
                            case DalvoniaErrorCodes.ZL_ERROR_NO_ERROR:
                                #region ===========================Start Reading Files on a ms============================
                                // Every failure in splitting or writing the files is caught below
                                // and reported once through ErrorOccurredInner.
                                try
                                {
                                    //[XSP-SMALL-FILES
                                    int xmlEndPosition = 0;
                                    int position = 0;
                                    // Scans for the first two consecutive newline bytes, which
                                    // separate the XML manifest from the raw file data. For a
                                    // 120-byte manifest followed by two newlines, positions 120
                                    // and 121 match, xmlEndPosition becomes 122, and the XML is
                                    // bytes 0 to 119.
                                    while (position < Convert.ToInt32(strResponseContentLength) - 1)
                                    {
                                        if (ByteData[position] == '\n')
                                        {
                                            _logger.LogToFile("     XspManager DownloadFullFiles Found the FIRST (\n)", LogActionStatus.Info, LogActionType.Process);
                                            // position + 1 is always inside the buffer, because
                                            // the loop stops one byte before the end.
                                            if (ByteData[position + 1] == '\n')
                                            {
                                                _logger.LogToFile("     XspManager DownloadFullFiles Found the SECOND (\n)", LogActionStatus.Info, LogActionType.Process);
                                                //xmlEndPosition is Pointing to the first byte of the requested files
                                                xmlEndPosition = position + 2;
                                                break;
                                            }
                                            else
                                            {
                                                // A lone newline is skipped together with the byte
                                                // after it. That byte was just checked and is not a
                                                // newline, so no separator can start there.
                                                position = position + 2;
                                            }
                                        }
                                        else
                                        {
                                            position++;
                                        }
                                    }
                                    // Zero means no separator was found; a separator at the very
                                    // start would give 2, not 0. The whole body is then logged as
                                    // text and the batch fails.
                                    if (xmlEndPosition == 0)
                                    {
                                        _logger.LogToFile("     XspManager DownloadFullFiles (\n\n) is Missing " + Encoding.UTF8.GetString(ByteData), LogActionStatus.Info, LogActionType.Process);
                                        ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, string.Empty);
                                        return;
                                    }

                                    MemoryStream xmlStream = new MemoryStream();
                                    // Copies the manifest without the two separator bytes.
                                    // GetBuffer is limited to the stream's Length so that unused
                                    // capacity is not decoded.
                                    xmlStream.Write(ByteData, 0, xmlEndPosition - 2);
                                    string xmlStreamString = Encoding.UTF8.GetString(xmlStream.GetBuffer(), 0, (int)xmlStream.Length);
                                    //]XSP-SMALL-FILES

                                    _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Complete, LogActionType.Debug);
                                    _logger.LogToFile("     XspManager Download Full Files XML Server to Client: " + xmlStreamString, LogActionStatus.Complete, LogActionType.Debug);
                                    _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Complete, LogActionType.Debug);

                                    XmlDocument xmldoc = new XmlDocument();
                                    // Parsing here makes a malformed manifest throw XmlException,
                                    // which the general catch below reports as
                                    // ZL_EXCEPTION_UNDESRIABLE_ERROR before any file is written.
                                    xmldoc.LoadXml(xmlStreamString);

                                    // The manifest supplies, for each file, its fileSize,
                                    // errorCode, offset and fileDestination; these drive both
                                    // slicing and writing.
                                    GSFile[] files = DeserializeGSFiles(xmlStreamString);
                                    // bytes sums fileSize over every manifest entry, including
                                    // entries whose errorCode is not zero.
                                    long bytes = 0;
                                    foreach (GSFile tmp in files)
                                    {
                                        bytes += tmp.fileSize;
                                    }

                                    int size = files.Length;
                                    string[] ret = new string[size];
                                    int[] retBytes = new int[size];
                                    bool[] retBool = new bool[size];
                                    DalvoniaErrorCodes[] retErrorCodes = new DalvoniaErrorCodes[size];

                                    MemoryStream fileStream = new MemoryStream();
                                    // Copies the data block that follows the separator. If the
                                    // body is shorter than xmlEndPosition + bytes, Write throws
                                    // ArgumentException, and the general catch reports it.
                                    fileStream.Write(ByteData, xmlEndPosition, (int)bytes);
                                    fileStream.Position = 0;
                                    object[] obj = new Object[files.Length];
                                    // Slices the data block in order: each entry with errorCode 0
                                    // takes the next fileSize bytes, and failed entries get an
                                    // empty array without consuming any bytes. With sizes 100, 50
                                    // (failed) and 30, the first entry gets bytes 0 to 99, the
                                    // second nothing, and the third bytes 100 to 129.
                                    for (int m = 0; m < files.Length; m++)
                                    {
                                        if (files[m].errorCode == 0)
                                        {
                                            byte[] partialFile = new byte[(int)files[m].fileSize];
                                            fileStream.Read(partialFile, 0, (int)files[m].fileSize);
                                            obj[m] = partialFile;
                                        }
                                        else
                                        {
                                            byte[] emptyFile = new byte[0];
                                            obj[m] = emptyFile;
                                        }
                                    }

                                    int pointer = 0;
                                    _logger.LogToFile("     XspManager DownloadFullFiles START Writing on HD", LogActionStatus.Info, LogActionType.Debug);
                                    // Runs once per manifest entry, writing successes and removing
                                    // local copies of failures.
                                    for (int k = 0; k < obj.Length; k++)
                                    {
                                        if (Convert.ToInt32(files[k].errorCode) == 0)
                                        {
                                            //Create Folder
                                            string fileDir = Path.GetDirectoryName(LinuxToWindows(fileDestination[k].ToString()));
                                            if (!Directory.Exists(fileDir))
                                            {
                                                Directory.CreateDirectory(fileDir);
                                            }

                                            // pointer advances in both branches, so it always
                                            // equals k. The slice supplies only the length to
                                            // write.
                                            byte[] tmpFile = (byte[])obj[pointer];
                                            //Write Files
                                            using (FileStream fs = new FileStream(LinuxToWindows(files[k].fileDestination.ToString()), System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
                                            {
                                                // The written bytes come directly from ByteData at
                                                // the manifest offset plus xmlEndPosition, so
                                                // offsets count from the first data byte; offset 100
                                                // with xmlEndPosition 122 writes from index 222.
                                                // FileMode.Create truncates any existing file.
                                                fs.Write(ByteData, ((int)files[k].offset + xmlEndPosition), tmpFile.Length);
                                                fs.Close();
                                            }

                                            pointer++;
                                            // A true flag means this entry's bytes were written to
                                            // its destination.
                                            retBool[k] = true;

                                            #region---- show 100% progress
                                            // notify the UI
                                            ThrottleInner();
                                            #endregion---- show 100% progress
                                        }
                                        else
                                        {
                                            // For a failed entry, any existing local file at the
                                            // requested destination is deleted; File.Delete does
                                            // nothing if the file is absent.
                                            _logger.LogToFile("     XspManager DownloadFullFiles isSuccess FALSE: " + LinuxToWindows(fileDestination[k].ToString()), LogActionStatus.Info, LogActionType.Debug);
                                            pointer++;
                                            retBool[k] = false;
                                            File.Delete(LinuxToWindows(fileDestination[k].ToString()));
                                        }
                                        // Result arrays are filled for every entry, successful or
                                        // not, from the manifest's destination, size and error
                                        // code.
                                        ret[k] = LinuxToWindows(files[k].fileDestination.ToString());
                                        retBytes[k] = (int)files[k].fileSize;
                                        retErrorCodes[k] = (DalvoniaErrorCodes)Convert.ToInt32(files[k].errorCode);


                                    }
                                    _logger.LogToFile("     XspManager DownloadFullFiles END Writing on HD", LogActionStatus.Info, LogActionType.Debug);
                                    // All entries are reported in one callback after the loop. An
                                    // exception partway through leaves earlier files on disk and
                                    // sends only ErrorOccurredInner.
                                    MultiFilesCompleteInner(ret, retBool, retErrorCodes, retBytes);
                                    return;
                                }
                                catch (IOException ioEx)
                                {
                                    // IOExceptions from creating folders, writing files or
                                    // deleting files are reported as a client write-access error
                                    // and are not retried.
                                    _logger.LogToFile("     XspManager Download Full Files : " + ioEx.Message, LogActionStatus.Complete, LogActionType.Exception);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WRITE_ACCESS_DENIED__IO, string.Empty);
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    // Covers XmlException from the manifest, ArgumentException
                                    // from slicing and any other failure in this block.
                                    _logger.LogToFile("     XspManager Download Full Files : " + ex.Message, LogActionStatus.Complete, LogActionType.Exception);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, string.Empty);
                                    return;
                                }
                                #endregion ===========================Start Reading Files on a file============================
                            // The server rejected the timestamp, so FixTimeStamp applies the
                            // server's TimeDifference and the request is retried at once, without
                            // the 5 second pause. The retry calls GetTimeStamp again and hashes
                            // the password with the new value.
                            case DalvoniaErrorCodes.ZL_ERROR_SERVER_TIMESTAMP_OUT_OF_RANGE:
                                _logger.LogToFile("     XspManager Download Full Files InvalidTimeStamp (Server Side)", LogActionStatus.Complete, LogActionType.Error);
                                FixTimeStamp(timeDifference, _TempFolder);
                                if (tries <= XSPManager._maxNumberToTry)
                                {
                                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                                }
                                else
                                {
                                    ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_SERVER_TIMESTAMP_OUT_OF_RANGE, errorMessage);
                                }
                                break;
                            // The remaining cases forward the server's errorMessage unchanged and
                            // are not retried.
                            case DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR:
                                _logger.LogToFile("     XspManager Download Full Files Internal Exception (Server Side)", LogActionStatus.Complete, LogActionType.Error);
                                ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, errorMessage);
                                break;
                            // Suspension and expiry codes end the batch without a retry, since
                            // they are not handled like network or clock failures.
                            case DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_MACHINE_SUSPENDED:
                                _logger.LogToFile("     XspManager Download Full Files Machine Suspended (Server Side)", LogActionStatus.Complete, LogActionType.Error);
                                ErrorOccurredInner(DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_MACHINE_SUSPENDED, errorMessage);
                                break;
                            case DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_ACCOUNT_SUSPENDED:
                                _logger.LogToFile("     XspManager Download Full Files AccountSuspended (Server Side)", LogActionStatus.Complete, LogActionType.Error);
                                ErrorOccurredInner(DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_ACCOUNT_SUSPENDED, errorMessage);
                                break;
                            case DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_USER_SUSPENDED:
                                _logger.LogToFile("     XspManager Download Full Files UserSuspended (Server Side)", LogActionStatus.Complete, LogActionType.Error);
                                ErrorOccurredInner(DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_USER_SUSPENDED, errorMessage);
                                break;
                            case DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_ACCOUNT_EXPIRED:
                                _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Complete, LogActionType.Error);
                                ErrorOccurredInner(DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_ACCOUNT_EXPIRED, errorMessage);
                                break;
                            // An unlisted code is passed on as-is through the enum cast; the
                            // response is closed here and disposed again by the finally below.
                            default:
                                _logger.LogToFile("     XspManager Download Full Files Default Case (Server Side) : " + returnedCode.ToString(), LogActionStatus.Complete, LogActionType.Error);
                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(returnedCode), errorMessage);
                                response.Close();
                                break;
                        }
                    }
                    finally
                    {
                        // Disposes the response on every path, including the early returns from
                        // the read loop and the switch.
                        if (response != null)
                            ((IDisposable)response).Dispose();
                    }
                }
                #region ====== Catch IOException ======
                catch (IOException ioex)
                {
                    //Number of Tries =======================================================
                    if (tries <= XSPManager._maxNumberToTry)
                    {
                        // IOExceptions raised while writing the request body or opening the
                        // response stream land here. They get the same 5 second pause and
                        // recursive retry as read-loop failures.
                        _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries, LogActionStatus.Complete, LogActionType.Exception);
                        System.Threading.Thread.Sleep(5000);
                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                    }
                    else
                    {
                        //about (System.Net.WebException) or (Error Sending/Receiving)
                        ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WEB_EXCEPTION, ioex.Message);
                    }
                    //=======================================================
                    return;
                }
                #endregion ====== Catch IOException ======
            }
            #region====Catch===
            catch (WebException we)
            {
                // Connection failures, timeouts and HTTP error statuses from GetRequestStream and
                // GetResponse arrive here. The request is aborted before the retry decision is
                // made.
                if (request != null)
                {
                    request.Abort();
                }
                _logger.LogToFile("     XspManager Download Full Files WebException: " + we.Message, LogActionStatus.Error, LogActionType.Exception);
                #region=============  NEW  ===================
                //Number of Tries =======================================================
                if (tries <= XSPManager._maxNumberToTry)
                {
                    // The same retry rule as for read errors: pause 5 seconds, resend with tries +
                    // 1, and report ZL_ERROR_CLIENT_WEB_EXCEPTION once tries exceeds
                    // _maxNumberToTry.
                    _logger.LogToFile("     XspManager Download Chunks WebException Number of Tries: " + tries, LogActionStatus.Complete, LogActionType.Exception);
                    System.Threading.Thread.Sleep(5000);
                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                }
                else
                {
                    //about (System.Net.WebException) or (Error Sending/Receiving)
                    ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WEB_EXCEPTION, we.Message);
                }
                //=======================================================
                #endregion============  NEW  ===================
            }
            catch (IOException ioEx)
            {
                // Any other IOException that reaches this level is reported as a client
                // write-access error without a retry.
                _logger.LogToFile("     XspManager Download Full Files IO Error", LogActionStatus.Complete, LogActionType.Exception);
                ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WRITE_ACCESS_DENIED__IO, ioEx.Message);
            }
            catch (Exception ex)
            {
                // Anything else, such as a FormatException from a non-numeric header or a missing
                // errorMessage header, ends the download with ZL_EXCEPTION_UNDESRIABLE_ERROR and
                // the exception's message.
                _logger.LogToFile("     XspManager Download Full Files : " + ex.Message, LogActionStatus.Complete, LogActionType.Exception);
                ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, ex.Message);
            }
            #endregion====Catch===
        }

        #region --------  Deleting  ----------
        /// <summary>
        /// Sends one delete request covering every path in fileName and reports the outcome through
        /// callbacks rather than a return value. Only fileName goes into the request body;
        /// fileHash, fileCost, fileCompressedSize and fileUnCompressedSize are passed through
        /// unchanged to retries.
        /// </summary>
        public void DeleteFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            _logger.LogToFile("     XspManager Delete", LogActionStatus.Info, LogActionType.Debug);
            _logger.LogToFile("     XspManager Delete URI: " + serverName, LogActionStatus.Complete, LogActionType.Process);
            try
            {
                string timeStamp = GetTimeStamp();
                string timeDifference = string.Empty;

                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format Start ", LogActionStatus.Complete, LogActionType.Process);
                // The body is built with XmlDocument, so each path is element text with characters
                // such as & escaped as entities, rather than the name encoding used for the
                // download request.
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode filesElement = xmlDoc.CreateElement("Files");
                xmlDoc.AppendChild(filesElement);
                // An empty fileName array produces a bare Files element with no children, which is
                // still posted.
                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode fileElement = xmlDoc.CreateElement("File");
                    fileElement.InnerText = LinuxToWindows(fileName[i]);
                    filesElement.AppendChild(fileElement);
                }
                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format End ", LogActionStatus.Complete, LogActionType.Process);

                // This request is local to the try block, so the catch handlers below cannot abort
                // it.
                HttpWebRequest request = null;

                //create HttpWebrequest
                request = (HttpWebRequest)HttpWebRequest.Create(serverName);
                request.Accept = "*/*";
                request.Timeout = GetRequestTimeout(0);

                //Sample headers
                request.Headers.Add("BuildNumber", _BuildNumber.ToString());
                request.Headers.Add("timeStamp", timeStamp);
                request.Headers.Add("Action", "Delete");
                request.Headers.Add("Email", userName);
                // As in the download, the Password header is SH1's result over the user name,
                // password and the same timeStamp sent in the timeStamp header.
                request.Headers.Add("Password", SH1(userName, password, timeStamp));
                request.Headers.Add("machineName", machineName);
                request.Headers.Add("MachineGUID", GUID);

                // OuterXml has no XML declaration, and the bytes are UTF-8 so that ContentLength
                // matches the bytes written.
                byte[] ByteData = Encoding.UTF8.GetBytes(xmlDoc.OuterXml.ToString());

                request.Method = "POST";
                request.ContentLength = ByteData.Length;
                request.ContentType = "text/xml";
                request.UserAgent = _userAgent;
                request.Headers.Add("Accept-Language", "en-us");

                // The whole body is written in one call before GetResponse is requested.
                Stream s = request.GetRequestStream();
                s.Write(ByteData, 0, ByteData.Length);

                _logger.LogToFile("     XspManager Delete Start waitting Response", LogActionStatus.Info, LogActionType.Process);
                // The using block disposes the response even when a retry or callback below
                // throws.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    _logger.LogToFile("     XspManager Delete End waitting Response", LogActionStatus.Info, LogActionType.Process);
                    WebHeaderCollection myWebHeaderCollection = response.Headers;

                    // Get Each Header and Its Value.
                    int errorCode = Convert.ToInt32(myWebHeaderCollection["errorCode"].ToString());
                    string errorMessage = myWebHeaderCollection["errorMessage"].ToString();

                    string returnedCode = errorCode.ToString();

                    // Get the content length from the response.
                    string strResponseContentLength = myWebHeaderCollection["Content-Length"];
                    int numberOfBytes = Convert.ToInt32(strResponseContentLength);

                    // make reading stream readable.
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            //reading stream byte by byte with encoding.
                            using (StreamReader sr = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                string fileNameList = sr.ReadToEnd();
                                //Close the stream readers
                                sr.Close();

                                try
                                {
                                    // As in the download, only the presence of the MachineStatus
                                    // header triggers the callback, which receives a new default
                                    // MachineStatusInfo.
                                    if (myWebHeaderCollection["MachineStatus"] != null)
                                    {
                                        MachineStatusInfoInner(new MachineStatusInfo());
                                    }

                                    _logger.LogToFile("     XspManager Delete ErrorCode: " + returnedCode, LogActionStatus.Complete, LogActionType.Process);
                                    // The outcome depends only on the errorCode header. On
                                    // success, the callback receives the caller's original
                                    // fileName paths, not the converted ones placed in the body.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(returnedCode))
                                    {
                                        case DalvoniaErrorCodes.ZL_ERROR_NO_ERROR:
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.ZL_ERROR_NO_ERROR, errorMessage, fileName);
                                            break;
                                        case DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_CLIENT_AUTHENTICATION:
                                            _logger.LogToFile("     XspManager Delete Authentication Error (Server Side)", LogActionStatus.Complete, LogActionType.Debug);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ZL_AUTHENTICATION_ERROR_CLIENT_AUTHENTICATION, errorMessage);
                                            break;
                                        case DalvoniaErrorCodes.ZL_ERROR_SERVER_WRITE_ACCESS_DENIED__IO:
                                            _logger.LogToFile("     XspManager Delete IO Error (Server Side)", LogActionStatus.Complete, LogActionType.Debug);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_SERVER_WRITE_ACCESS_DENIED__IO, errorMessage);
                                            break;
                                        // A rejected timestamp logs the server's TimeDifference
                                        // and passes it to FixTimeStamp, or passes an empty string
                                        // when the header is absent.
                                        case DalvoniaErrorCodes.ZL_ERROR_SERVER_TIMESTAMP_OUT_OF_RANGE:
                                            _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side)", LogActionStatus.Complete, LogActionType.Debug);
                                            _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side) TimeDifference: " + myWebHeaderCollection["TimeDifference"], LogActionStatus.Complete, LogActionType.Debug);
                                            if (myWebHeaderCollection["TimeDifference"] != null)
                                            {
                                                timeDifference = myWebHeaderCollection["TimeDifference"].ToString();
                                            }
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            if (tries <= XSPManager._maxNumberToTry)
                                            {
                                                // Retries immediately, with no pause, while this
                                                // response is still open; the nested call builds a
                                                // fresh timestamp and request.
                                                this.DeleteFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                            }
                                            else
                                            {
                                                ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_SERVER_TIMESTAMP_OUT_OF_RANGE, errorMessage);
                                            }
                                            break;
                                        // Settings, authentication and server I/O errors are
                                        // forwarded with the server's message and are not retried.
                                        case DalvoniaErrorCodes.ZL_ERROR_INVALID_SETTINGS:
                                            _logger.LogToFile("     XspManager Delete Settings Error (Server Side)", LogActionStatus.Complete, LogActionType.Debug);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_INVALID_SETTINGS, errorMessage);
                                            break;
                                        case DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR:
                                            _logger.LogToFile("     XspManager Delete Internal Exception (Server Side)", LogActionStatus.Complete, LogActionType.Debug);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, errorMessage);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Delete (Server Side) : " + returnedCode, LogActionStatus.Complete, LogActionType.Debug);
                                            // An unlisted code is passed on as-is through the enum
                                            // cast.
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(returnedCode), errorMessage);
                                            break;

                                    }
                                }
                                catch (WebException we)
                                {
                                    _logger.LogException("     XspManager Delete Web Exception", we);

                                    #region=============  NEW  ===================
                                    //Number of Tries =======================================================
                                    if (tries <= XSPManager._maxNumberToTry)
                                    {
                                        // Retries by recursion after a 5 second pause until tries
                                        // exceeds _maxNumberToTry. The final error carries the
                                        // server's errorMessage header rather than the exception
                                        // text.
                                        _logger.LogToFile("     XspManager Delete WebException Number of Tries: " + tries, LogActionStatus.Complete, LogActionType.Exception);
                                        System.Threading.Thread.Sleep(5000);
                                        this.DeleteFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                    }
                                    else
                                    {
                                        //about (System.Net.WebException) or (Error Sending/Receiving)
                                        ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WEB_EXCEPTION, errorMessage);
                                    }
                                    //=======================================================
                                    #endregion=============  NEW  ===================
                                }
                            }
                        }
                        responseStream.Close();
                    }

                    // Closes the response before the using block ends; the dispose that follows
                    // has no further effect.
                    response.Close();
                }
            }
            catch (IOException ioEx)
            {
                // IOExceptions from writing the request body or reading the response end the
                // delete without a retry.
                _logger.LogToFile("     XspManager Delete: " + ioEx.Message, LogActionStatus.Complete, LogActionType.Debug);
                ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WRITE_ACCESS_DENIED__IO, ioEx.Message);
            }
            catch (WebException we)
            {
                // WebExceptions from GetRequestStream or GetResponse, such as timeouts, connection
                // failures or HTTP error statuses, end the delete without a retry, unlike the
                // download path.
                _logger.LogToFile("     XspManager Delete Web Exception", LogActionStatus.Info, LogActionType.Process);

                _logger.LogToFile("     XspManager Delete WebException ", LogActionStatus.Complete, LogActionType.Exception);
                ErrorOccurredInner(DalvoniaErrorCodes.ZL_ERROR_CLIENT_WEB_EXCEPTION, we.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing errorCode or errorMessage header, is
                // reported as ZL_EXCEPTION_UNDESRIABLE_ERROR with the exception's message.
                _logger.LogToFile("     XspManager Delete: " + ex.Message, LogActionStatus.Complete, LogActionType.Debug);
                ErrorOccurredInner(DalvoniaErrorCodes.ZL_EXCEPTION_UNDESRIABLE_ERROR, ex.Message);
            }
        }
        #endregion  --------  Deleting  ----------
    }
}
