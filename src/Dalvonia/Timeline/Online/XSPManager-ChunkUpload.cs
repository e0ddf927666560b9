/*
 * Uploads a local file to an HTTP server in fixed-size chunks, one POST per chunk, and provides
 * two memory-stream helpers for copying and splitting stream data. SendChunkes opens the file
 * through ComStreamWrapper and resumes at the chunk that holds gsFile.offset. It sends each
 * chunk's metadata and signed credentials as request headers, then writes the chunk body in
 * bufferSize slices while raising progress and throttle callbacks and watching the shared
 * _abortSignal and _bPause flags. The server's errorCode response header decides whether to
 * continue, retry, or stop. Retries re-enter SendChunkes with tries + 1 until _maxNumberToTry is
 * passed, and the final outcome is reported through UploadCompleteInner or ErrorOccurredInner.
 * Non-archive files whose flags allow compression are handed to the on-the-fly compressed upload
 * instead.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using Ionic.Zip;
using Ionic.Zlib;
using System.Web.Services;


using Dalvonia;
using LanreNor;
using JalteTra;
using System.Text;
using System.Runtime.InteropServices;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using System.Threading;


namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Piece size for vCopyStream and oSplitCompressedStream, which move data 32768 bytes at a
        /// time.
        /// </summary>
        const int _DEFAULT_BUFFER_SIZE = 32768;

        /// <summary>
        /// The retry count is carried by recursion: each retry calls this method again with tries +
        /// 1 and, in most retry paths, gsFile.offset set to the start of the failing chunk.
        /// sslChange is true for a call whose URL an earlier failure switched from http to https. A
        /// paused abort returns without any completion report.
        /// </summary>
        private void SendChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, int tries, string sMachineID, string sUserID, bool sslChange = false)
        {
            // When settings force SSL, a plain http URL is upgraded before any request. Every
            // retry started from this call then inherits the https scheme.
            if (serverName.StartsWith("http://") && Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }
            // Bit value 2 of the file flags permits compressed transfer; any nonzero result of the
            // mask converts to true.
            bool bAllowCompressed = Convert.ToBoolean(gsFile.nFileFlags & 2u);


            // Only non-archive files with that bit set, and only while _bCompressedUpload is
            // false, leave this path. The compressed upload then handles the whole transfer,
            // including its reporting.
            if (!gsFile.isDalvoniaDataArchive && bAllowCompressed && !_bCompressedUpload)
            {
                UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
                return;                
            }
            // Thumbnails are read from fileSource itself. Other files keep the backup source
            // already set on gsFile, and that path is the one opened below.
            gsFile.sBackupFileSource = gsFile.IsThumbnail? gsFile.fileSource : gsFile.sBackupFileSource;
            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Debug, LogActionType.Ignore);
            _logger.LogToFile("     XspManager UploadChunks URI: " + serverName, LogActionStatus.Success, LogActionType.Ignore);
            _logger.LogToFile("     XspManager UploadChunks fileName : " + gsFile.sBackupFileSource, LogActionStatus.Success, LogActionType.Ignore);
            

            
            // Declared outside the try so the catch blocks and abort paths can close the stream;
            // the using block also disposes it on every exit from the loop.
            ComStreamWrapper nnFileStreamFix = null;
            try
            {
                System.Runtime.InteropServices.ComTypes.IStream cNativeStream = null;
                // On Windows the shell call opens a native COM stream that is then wrapped; on Mac
                // the wrapper opens the path itself. Every length, seek and read below goes
                // through the wrapper.
                if (!Platform.IsMacRunning())
                    SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref cNativeStream);
                using( nnFileStreamFix = Platform.IsMacRunning() ? new ComStreamWrapper(gsFile.sBackupFileSource) : new ComStreamWrapper(cNativeStream))
                {
                    bool totalFile = false;
                    bool isLast = false;
                    // The chunk count rounds up. A 10,000,000-byte file with chunkSize 4,194,304
                    // gives ceil(2.38) = 3 chunks, numbered 0 to 2; an empty file gives 0 chunks.
                    long chunks = (long)Math.Ceiling(((double)nnFileStreamFix.Length) / (double)chunkSize);

                    // Byte position of the current chunk. It is recomputed as i * chunkSize on
                    // each pass and sent as the chunkOffset header.
                    long lChunkPos = gsFile.offset;
                    // Resume starts at the chunk containing the offset, rounded down. Offset
                    // 5,000,000 with chunkSize 4,194,304 restarts at chunk 1, so a partly sent
                    // chunk is resent whole.
                    long chunkOffset = gsFile.offset / chunkSize;

                    // Bytes of the file left after the chunk just accepted, computed after each
                    // server reply.
                    long totalBytes = 0;
                    // Length of the chunk about to be read. It starts at the full chunkSize and
                    // shrinks only for a last chunk.
                    int readBytes = chunkSize;
                    // Holds the whole file length. It is used as the total in progress reports and
                    // as the target that sets totalFile.
                    long totalByteSent = nnFileStreamFix.Length;
                    // Bytes already confirmed when resuming, which is the offset rounded down to a
                    // chunk boundary (5,000,000 becomes 4,194,304). It grows by readBytes after
                    // each chunk the server accepts.
                    long byteSent = gsFile.offset / chunkSize * chunkSize;
                    long progress = 0;

                    Uri uri = new Uri(serverName);
                    _logger.LogToFile("     XspManager UploadChunks Number of Chunks: " + chunks, LogActionStatus.Success, LogActionType.Ignore);
                    _logger.LogToFile("Chunk Size: " + chunkSize);

                    // The file name of fileSource, not of the destination, is sent as the fileGUID
                    // header on every chunk.
                    string thumbName = Path.GetFileName(gsFile.fileSource);
                    byte[] vBuffer = null;

                    // The second clause lets an empty file through once. With Length 0 and chunks
                    // 0, one pass runs and sets isLast, so a single empty request marked last is
                    // sent.
                    for (int i = (int)chunkOffset; i < chunks
                            || (nnFileStreamFix.Length == 0 && !isLast)
                            ; i++)
                    {
                        _logger.LogToFile("     XspManager UploadChunks First line in the loop ----------------------------------------------------------------------", LogActionStatus.Debug, LogActionType.Ignore);
                        _logger.LogToFile("     XspManager UploadChunks Chunk Number (0,1,2...): " + i.ToString(), LogActionStatus.Success, LogActionType.Ignore);
                        
                        // A fresh timestamp per chunk, used both in the TimeStamp header and in
                        // the password header.
                        string sTimestamp = GetTimeStamp();
                        // A new request is built for each chunk, so every chunk carries its own
                        // headers and signature.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                        request.Method = "POST";
                        request.ContentType = "application/octet-stream";
                        request.KeepAlive = true;
                        request.Accept = "*/*";
                        request.UserAgent = _userAgent;
                        
                        
                        // chunkSize covers the whole file, so the only chunk holds Length bytes
                        // and is last. For an empty file this yields a zero-length buffer.
                        if (readBytes >= nnFileStreamFix.Length) //ITS THE WHOLE FILE SENT IN 1 CHUNK
                        {
                            vBuffer = new byte[nnFileStreamFix.Length];
                            readBytes = (int)nnFileStreamFix.Length;
                            isLast = true;
                        }
                        else if (gsFile.offset+readBytes>=nnFileStreamFix.Length)
                        {
                                // Reached when resuming near the end: offset 8,388,608 plus
                                // 4,194,304 passes a 10,000,000-byte file, so the chunk shrinks to
                                // 1,611,392 bytes. During a normal run the offset keeps its start
                                // value, and the last chunk is sized after the previous chunk's
                                // reply instead.
                                isLast = true;
                                readBytes = (int)(nnFileStreamFix.Length - gsFile.offset);
                                vBuffer = new byte[readBytes];
                                _logger.LogToFile("     XspManager UploadChunks / Sending LAST chunk", LogActionStatus.Success, LogActionType.Ignore);
                        }
                               
                        // The buffer matches readBytes, as set either by the branches above or by
                        // the previous chunk's success handling.
                        vBuffer = new byte[readBytes];

                        //Read the sent chunk in a byte array to be uploaded
                        lChunkPos = (long)i * (long)chunkSize;
                        // Each read starts at i * chunkSize, so the position follows the loop
                        // counter rather than the stream's previous position.
                        nnFileStreamFix.Seek(lChunkPos, SeekOrigin.Begin);
                        nnFileStreamFix.Read(vBuffer, 0, readBytes);

                        byte[] utf8Bytes = new byte[gsFile.fileDestination.Length];
                        utf8Bytes = System.Text.UTF8Encoding.UTF8.GetBytes(gsFile.fileDestination);
                        // The destination path is sent as Base64 of its UTF-8 bytes, so characters
                        // outside ASCII survive inside an HTTP header.
                        string s64EncodedFileName = Convert.ToBase64String(utf8Bytes);

                        _logger.LogToFile("     XspManager UploadChunks fileCompressedSize: " + gsFile.fileCompressedSize, LogActionStatus.Success, LogActionType.Ignore);
                        _logger.LogToFile("     XspManager UploadChunks fileUnCompressedSize: " + gsFile.fileUnCompressedSize, LogActionStatus.Success, LogActionType.Ignore);
                        
                        //Headers filling
                        try
                        {
                            // The timeout comes from the full chunkSize, including for a shorter
                            // last chunk.
                            request.Timeout =  GetRequestTimeout(chunkSize);
                            request.KeepAlive = true;
                            // With write buffering off, the body is streamed as it is written,
                            // which requires ContentLength to be set before GetRequestStream. That
                            // is done at the end of this block.
                            request.AllowWriteStreamBuffering = false;
                            request.Headers.Add("Email", userName);
                            // The header carries SH1 of the user name, password and this chunk's
                            // timestamp, which is the same value sent in the TimeStamp header.
                            request.Headers.Add("passWord", SH1(userName, password, sTimestamp));
                            request.Headers.Add("machineName", machineName);
                            request.Headers.Add("MachineGUID", GUID);
                            request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash);
                            request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash);
                            request.Headers.Add("Exif", gsFile.exifDataAsXML);
                            request.Headers.Add("fileCost", gsFile.fileCost.ToString());
                            request.Headers.Add("fileGUID", thumbName.ToString());
                            bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                            // Archives use the PutData action. Other files use PutCSEFile with the
                            // CSE headers when CES is enabled in settings, and PutChunkedFile
                            // otherwise.
                            if (gsFile.isDalvoniaDataArchive )
                            {
                                request.Headers.Add("Action", "PutData");
                                // MachineKey is left out when it is empty or "0".
                                if(!string.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
                                    request.Headers.Add("MachineKey", gsFile.machineKey);
                            }
                            else
                            {
                                if (bCESEnabled)
                                {
                                    request.Headers.Add("Action", "PutCSEFile");
                                    request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                                    request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
                                }
                                else
                                {
                                    request.Headers.Add("Action", "PutChunkedFile");
                                }
                            }
                            request.Headers.Add("TimeStamp", sTimestamp);
                            // fileSize is the whole file's length, repeated on every chunk, while
                            // chunkOffset and isLast place this chunk within the file.
                            request.Headers.Add("fileSize", nnFileStreamFix.Length.ToString());
                            request.Headers.Add("fileName", s64EncodedFileName);
                            request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
                            request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
                            request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
                            request.Headers.Add("chunkOffset", lChunkPos.ToString());
                            request.Headers.Add("isLast", isLast.ToString());
                            request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
                            request.Headers.Add("FileHash", gsFile.fileHash);
                            request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
                            request.Headers.Add("isAbort", "False");
                            request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");
                            request.Headers.Add("ChunkSize", chunkSize.ToString());
                            request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
                            request.Headers.Add("UserID", sUserID);
                            request.Headers.Add("MachineID", sMachineID);
                            _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate " + gsFile.lModificationDate, LogActionStatus.Debug, LogActionType.Ignore);
                            request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
                            
                            // ContentLength is this chunk's byte count, which equals the total
                            // written to the request stream below.
                            request.ContentLength = vBuffer.Length;
                        }
                        catch (Exception ex)
                        {
                            // Any failure while building headers ends the upload at once with
                            // NeedToRequest, with no retry.
                            if (nnFileStreamFix != null)
                                nnFileStreamFix.Close();
                            
                            _logger.LogToFile("     XspManager UploadChunks Filling headers Exception  " + ex.Message, LogActionStatus.Success, LogActionType.On);
                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.NeedToRequest);
                            return;
                        }

                        //////////////////////////////
                        // Chunk Sending            //
                        //////////////////////////////
                         
                        _logger.LogToFile("     XspManager UploadChunks DONE Filling Headers", LogActionStatus.Success, LogActionType.Off);
                        // These are filled from the response headers. ErrorCode stays empty if the
                        // server sent no errorCode header.
                        string ErrorCode = string.Empty;
                        string ErrorMsg = string.Empty;
                        string CorrectOffset = string.Empty;
                        string TimeDefrence = string.Empty;

                        // The memory stream wraps vBuffer itself, so each Read below moves the
                        // next slice of the chunk to the front of the same array, and Write sends
                        // it from there.
                        MemoryStream oMemoryStream = new MemoryStream(vBuffer);

                        try
                        {
                            /////////////////////////////////////////////////////
                            ////      Splitting Chunk In Ceratin Buffer Size/////
                            /////////////////////////////////////////////////////
                            int len2sent = 0;
                            int readbyte2sent = 0;
                            int BufferSize = bufferSize;
                            // The first slice is bufferSize bytes, or the whole chunk when the
                            // chunk is smaller. In that case BufferSize is lowered to the chunk
                            // length so later reads never ask for more than exists.
                            if (BufferSize < vBuffer.Length)
                            {

                                len2sent = oMemoryStream.Read(vBuffer, 0, BufferSize);
                            }
                            else //chunksize < bufferSize
                            {
                                len2sent = oMemoryStream.Read(vBuffer, 0, vBuffer.Length);
                                BufferSize = vBuffer.Length;
                            }

                            long lChunkFileSize = oMemoryStream.Length;
                            // Bytes of this chunk still to write. The count falls by each slice
                            // written, and the write loop ends when it reaches 0.
                            long lMemoryStreamCount = lChunkFileSize;
                            // Starting at tick 0 makes the first progress check pass at once.
                            DateTime lastProgressReport = new DateTime(0L);
                            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.Success, LogActionType.Off);
                            // Failures while opening the request stream surface as WebException
                            // and are handled by the retry logic below.
                            Stream webstream = request.GetRequestStream();
                            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.Success, LogActionType.Off);
                            int i2ProgressReportByte2Send = 0;
                            while (lMemoryStreamCount > 0)
                            {
                                // Abort is checked before each write. The request is cancelled,
                                // and UserAbort is reported only when not pausing.
                                if (_abortSignal == true)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Success, LogActionType.Off);
                                    nnFileStreamFix.Close();
                                    oMemoryStream.Close();
                                    if (request != null)
                                        request.Abort();
                                    if (!_bPause)
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UserAbort);
                                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.End, LogActionType.Ignore);
                                    return;
                                }
                                try
                                {
                                   webstream.Write(vBuffer, 0, len2sent);
                                }
                                catch (System.IO.IOException _ex)
                                {
                                    nnFileStreamFix.Close();
                                    if (request != null)
                                        request.Abort();
                                    // A write IOException is retried while tries is within
                                    // _maxNumberToTry: after 5 seconds the method calls itself
                                    // with tries + 1. Past the limit it reports ConnectionError.
                                    // In both cases this call returns.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException(_ex.Message);
                                        _logger.LogToFile("     XspManager UploadChunks IOException 1 -- Number of Tries: " + tries.ToString(), LogActionStatus.Success, LogActionType.Warning);
                                        Thread.Sleep(5 * 1000);
                                        if (nnFileStreamFix != null)
                                            nnFileStreamFix.Close();
                                        if (request != null)
                                            request.Abort();

                                        // Resets the offset to chunk i, so the new call rereads
                                        // and resends this chunk whole.
                                        gsFile.offset = (long)i * (long)chunkSize;
                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.ConnectionError, _ex.Message.ToString());
                                    }
                                    return;
                                }
                                // Bytes of this chunk written so far. The count grows only while
                                // it is below readBytes.
                                if (i2ProgressReportByte2Send < readBytes)
                                    i2ProgressReportByte2Send += len2sent;

                                //writing
                                lMemoryStreamCount -= len2sent;

                                try
                                {
                                    // Reads the next slice. Once the chunk is used up the read
                                    // returns 0, and the loop then ends on lMemoryStreamCount. A
                                    // read error here is only logged.
                                    len2sent = oMemoryStream.Read(vBuffer, 0, BufferSize);
                                }
                                catch (Exception _ex)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks Exception while reading from memory stream ****** :" + _ex.Message, LogActionStatus.Success, LogActionType.Warning);
                                }
                                // Progress is the bytes confirmed before this chunk plus the bytes
                                // written in it: byteSent 4,194,304 plus 65,536 written gives
                                // 4,259,840.
                                progress = byteSent + i2ProgressReportByte2Send;
                                // Accumulates the slice sizes read since the last report. The sum
                                // is passed with each report and then reset.
                                readbyte2sent += len2sent;
                             
                                var currentlastProgressReport = DateTime.Now ;
                            
                                TimeSpan TimeSpan250Ms = currentlastProgressReport - lastProgressReport;

                                TimeSpan staticTimeSpan = new TimeSpan(0, 0, 0, 0, 250);

                                // Reports at most every 250 ms, plus once when the chunk's last
                                // slice is written. BeginInvoke raises the progress event without
                                // waiting for its handlers.
                                if (TimeSpan250Ms > staticTimeSpan || lMemoryStreamCount==0)
                                {
                                    UploadProgressInner.BeginInvoke(gsFile.fileSource, progress, totalByteSent,1, readbyte2sent, false,null,null);
                                    lastProgressReport = DateTime.Now;
                                    readbyte2sent = 0;
                                }

                                // The throttle hook runs after every slice, so it can pace the
                                // upload between writes.
                                ThrottleInner.Invoke();
                                if (_abortSignal == true)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Success, LogActionType.Off);
                                    nnFileStreamFix.Close();
                                    oMemoryStream.Close();
                                    if (request != null)
                                        request.Abort();
                                    if (!_bPause)
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UserAbort);
                                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.End, LogActionType.Ignore);
                                    return;
                                }
                                // totalFile becomes true only when progress reaches the file
                                // length. An abort that arrives after that point is then treated
                                // as a completed upload.
                                if (progress == totalByteSent)
                                {
                                    totalFile = true;
                                }
                            }
                            // A final abort check after all slices are written but before the
                            // server's reply is read.
                            if (_abortSignal == true)
                            {
                                _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Success, LogActionType.Off);
                                nnFileStreamFix.Close();
                                oMemoryStream.Close();
                                if (request != null)
                                    request.Abort();
                                if (!_bPause)
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UserAbort);
                                _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.End, LogActionType.Ignore);

                                return;
                            }
                            oMemoryStream.Close();
                            _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + i, LogActionStatus.Success, LogActionType.Off);
                            // GetResponse completes the POST. The outcome of the chunk comes from
                            // the response headers.
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                _logger.LogToFile("     XspManager UploadChunks GetResponse END " + i, LogActionStatus.Success, LogActionType.Off);

                                WebHeaderCollection headers = response.Headers;
                                using (Stream stream = response.GetResponseStream())
                                using (StreamReader reader = new System.IO.StreamReader(stream, System.Text.UTF8Encoding.UTF8))
                                {
                                    // The body is read to the end and split on blank lines; the
                                    // decisions below use only the headers.
                                    string httpRespone = reader.ReadToEnd();
                                    reader.Close();
                                    string[] resParts = httpRespone.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
                                    
                                    try
                                    {
                                        // When present, UserFlags is parsed as an int and raised
                                        // asynchronously. A parse failure is swallowed and does
                                        // not affect the chunk.
                                        if (headers["UserFlags"] != null)
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + headers["UserFlags"].ToString(), LogActionStatus.Success, LogActionType.On);
                                            UserFlagsEventInner.BeginInvoke(int.Parse(headers["UserFlags"].ToString()), null, null);
                                        }
                                        else
                                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.Success, LogActionType.On);
                                    }
                                    catch{}

                                    //store the used space provided in header

                                    if (isLast)
                                    {
                                        // Machine info is read from the headers only on the last
                                        // chunk's reply. A failure is logged and ignored.
                                        try
                                        {
                                            ParseMachineInfo(headers);
                                        }
                                        catch (Exception e)
                                        {

                                            _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + e.Message, LogActionStatus.Success, LogActionType.On);
                                        }
                                    }

                                    // "0" means the chunk was accepted. correctOffset and
                                    // TimeDifference are kept when present, and TimeDifference is
                                    // later passed to FixTimeStamp.
                                    if (headers["errorCode"] != null)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + headers["errorCode"].ToString(), LogActionStatus.Success, LogActionType.On);
                                        ErrorCode = headers["errorCode"];
                                        ErrorMsg = headers["errorMessage"];
                                        if (headers["correctOffset"] != null)
                                            CorrectOffset = headers["correctOffset"];
                                        
                                        if (headers["TimeDifference"] != null)
                                        {
                                            TimeDefrence = headers["TimeDifference"];
                                        }
                                    }
                                    else
                                    {
                                        // With no errorCode header, InternalError is reported here
                                        // and ErrorCode stays empty for the checks that follow the
                                        // try.
                                        _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.Success, LogActionType.On);
                                        nnFileStreamFix.Close();
                                        ErrorOccurredInner(DalvoniaErrorCodes.InternalError, "Missing ErrorCode From XSP Server.");
                                    }
                                }
                                
                                response.Close();
                            }
                            // A successful reply after an http-to-https switch makes settings
                            // create the forced-SSL marker.
                            if (sslChange == true)
                            {
                                Settings.GetInstance().CreateForcedSSLMarker();
                            }
                        }
                        catch (WebException webEx)
                        {
                            nnFileStreamFix.Close();
                            
                            if (request != null)
                                request.Abort();
                            
                            _logger.LogException("Exception Status: " + webEx.Status.ToString());
                            bool bSSLChange = false;
                            // A timeout, a closed connection or a keep-alive failure on a plain
                            // http URL switches the retry to https and passes sslChange true. The
                            // marker is then written once a chunk succeeds.
                            if (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.ConnectionClosed || webEx.Status == WebExceptionStatus.KeepAliveFailure)
                            {
                                if (serverName.StartsWith("http://"))
                                {
                                    serverName = serverName.Replace("http://", "https://");
                                    uri = new Uri(serverName);
                                    bSSLChange = true;
                                }
                            }

                            _logger.LogToFile("     XspManager UploadChunks WebException: " + webEx.Message, LogActionStatus.Success, LogActionType.On);
                            // Retried like the write IOException: a 5-second pause, the offset
                            // reset to chunk i, and tries + 1. Past the limit, ConnectionError is
                            // reported.
                            if (tries <= _maxNumberToTry)
                            {
                                _logger.LogException(webEx.Message);
                                _logger.LogToFile("     XspManager UploadChunks WebException 1 Number of Tries: " + tries.ToString(), LogActionStatus.Success, LogActionType.Warning);
                                try
                                {
                                    if (nnFileStreamFix != null)
                                        nnFileStreamFix.Close();
                                }
                                catch (Exception _ex) { }
                                
                                try
                                {
                                    if (request != null)
                                        request.Abort();
                                }
                                catch (Exception _ex) { }

                                Thread.Sleep(5 * 1000);

                                gsFile.offset = (long)i * (long)chunkSize;
                                SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, bSSLChange);
                            }
                            else
                            {
                                ErrorOccurredInner(DalvoniaErrorCodes.ConnectionError, webEx.Message.ToString());
                            }
                            return;
                        }
                        catch (System.IO.IOException _ex)
                        {
                            // An IOException raised elsewhere in the send ends the upload with
                            // NeedToRequest, with no retry.
                            nnFileStreamFix.Close();
                            _logger.LogToFile("     XspManager UploadChunks IOException " + _ex.Message, LogActionStatus.Success, LogActionType.On);
                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.NeedToRequest);
                            return;
                        }
                        catch (Exception _ex)
                        {
                            _logger.LogToFile("     XspManager UploadChunks :" + _ex.Message, LogActionStatus.Success, LogActionType.Warning);
                            nnFileStreamFix.Close();
                            // Only this exact message is mapped to ConnectionError; any other
                            // unexpected exception is reported as InternalError.
                            if (_ex.Message == "Unable to connect to the remote server")
                            {
                                ErrorOccurredInner(DalvoniaErrorCodes.ConnectionError, _ex.Message.ToString());
                                return;
                            }
                            ErrorOccurredInner(DalvoniaErrorCodes.InternalError, _ex.Message.ToString());
                            return;
                        }
                        finally
                        {
                            // Runs after every chunk, including early returns. It drops the chunk
                            // buffer and forces a collection before the next chunk is allocated.
                            if (oMemoryStream != null)
                            {
                                oMemoryStream.Close();
                                oMemoryStream = null;
                            }
                            if (vBuffer != null)
                            {
                                vBuffer = null;
                            }
                            GC.Collect();
                        }
                     
                        // Both branches give Length - (i + 1) * chunkSize. For 10,000,000 bytes
                        // with chunkSize 4,194,304 that is 5,805,696 after chunk 0 and 1,611,392
                        // after chunk 1.
                        if (i == 0)
                        {
                            totalBytes = nnFileStreamFix.Length - chunkSize;
                        }
                        else
                        {
                            totalBytes = nnFileStreamFix.Length - (long)(i + 1) * (long)chunkSize;
                        }
                        if (sslChange == true)
                        {
                            Settings.GetInstance().CreateForcedSSLMarker();
                        }
                        
                        // On acceptance byteSent grows by this chunk. When the remainder fits in
                        // one chunk, the next read shrinks to it and is marked last: after chunk 1
                        // above, readBytes becomes 1,611,392 and chunk 2 ends at byte 10,000,000.
                        // After the final chunk the value may be zero or negative, but the loop
                        // has ended by then.
                        if (ErrorCode == "0")
                        {
                            byteSent += readBytes;
                            if (totalBytes <= chunkSize)
                            {
                                readBytes = (int)totalBytes;
                                isLast = true;
                            }
                        }
                        else
                        {
                            // Any nonzero code ends this call. The cases map server codes to local
                            // outcomes.
                            switch (Convert.ToInt32(ErrorCode))
                            {
                                // FixTimeStamp applies the server's time difference, then the
                                // chunk is retried under the same try limit.
                                case (int)DalvoniaErrorCodes.InvalidTimeStamp: //InvalidTimeStamp
                                    _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + TimeDefrence, LogActionStatus.Success, LogActionType.On);
                                    FixTimeStamp(TimeDefrence, _TempFolder);
                                    nnFileStreamFix.Close();
                                    gsFile.offset = (long)i * (long)chunkSize;
                                    if (tries <= _maxNumberToTry)
                                    {
                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.InvalidTimeStamp, ErrorMsg);
                                    }
                                    return;

                                // A server-side IO error ends as a failed completion with
                                // NeedToRequest rather than as an error event.
                                case (int)DalvoniaErrorCodes.IOError:
                                    nnFileStreamFix.Close();
                                    _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.NeedToRequest);
                                    return;

                                case (int)DalvoniaErrorCodes.AuthenticationError:
                                    nnFileStreamFix.Close();
                                    _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.AuthenticationError, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.InvalidPassword:
                                    _logger.LogToFile("     XspManager UploadChunks InvalidPassword (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    
                                    ErrorOccurredInner(DalvoniaErrorCodes.InvalidPassword, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.AccessDenied:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.AccessDenied);
                                    return;

                                case (int)DalvoniaErrorCodes.InternalError:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.InternalError, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.MachineSuspended:
                                    
                                    _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.MachineSuspended, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.Suspended:
                                    
                                    _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.Suspended, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.UserSuspended:
                                    
                                    _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.UserSuspended, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.AccountExpired:
                                    
                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.AccountExpired, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.MachineQuotaExceeded:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.MachineQuotaExceeded, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.DeletedMachine:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DeletedMachine, ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.UserQuotaExceeded:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(ErrorCode), ErrorMsg);
                                    return;

                                case (int)DalvoniaErrorCodes.AccountQuotaExceeded:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(ErrorCode), ErrorMsg);
                                    return;

                                // The server already holds this content, so the upload is reported
                                // as completed successfully and no further chunks are sent.
                                case (int)DalvoniaErrorCodes.DedupExist:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.NoError);
                                    return;
                                // Reported as a failed completion, like IOError, rather than as an
                                // error event.
                                case 2022: //(UploadIDNotExists)
                                    nnFileStreamFix.Close();
                                    _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UploadIDNotExists);
                                    return;

                                // Any other code is passed on as the error, cast to the enum.
                                default:
                                    nnFileStreamFix.Close();
                                    
                                    _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.Success, LogActionType.On);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(ErrorCode), ErrorMsg);

                                    return;
                            }
                        }

                        // An abort seen after a chunk was accepted. If every byte has already been
                        // counted, the upload is reported complete; otherwise UserAbort is
                        // reported unless pausing.
                        if (_abortSignal == true)
                        {
                            nnFileStreamFix.Close();
                            
                            if (totalFile == true)
                                UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.NoError);
                            else if (!_bPause)
                                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UserAbort);
                            return;
                        }
                    }
                    // Every chunk was accepted, so the upload is reported as successful.
                    nnFileStreamFix.Close();
                    
                    _logger.LogToFile("     XspManager UploadChunks", LogActionStatus.End, LogActionType.Ignore);
                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.NoError);
                    return;
                }
                
            }
            catch (WebException webEx)
            {
                _logger.LogToFile("     XspManager UploadChunks WebException " + webEx.Message, LogActionStatus.Success, LogActionType.Warning);
                bool bSSLChange = false;
                _logger.LogException("Exception Status: " + webEx.Status.ToString());
                // A WebException outside the per-chunk handling retries the whole call with the
                // same https switch rule. gsFile.offset is left as it is.
                if (webEx.Status == WebExceptionStatus.Timeout || webEx.Status == WebExceptionStatus.ConnectionClosed || webEx.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        bSSLChange = true;
                    }
                }
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException(webEx.Message);
                    _logger.LogToFile("     XspManager UploadChunks WebException 2 -- Number of Tries: " + tries.ToString(), LogActionStatus.Success, LogActionType.Warning);
                    Thread.Sleep(5 * 1000);
                    SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, bSSLChange);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.ConnectionError, webEx.Message);
                }
            }
            catch (System.IO.IOException _ex)
            {
                // An IOException outside the per-chunk try ends the upload with NeedToRequest.
                _logger.LogToFile("     XspManager UploadChunks IO Error " + _ex.Message, LogActionStatus.Success, LogActionType.Warning);
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.NeedToRequest);
                return;
            }
            catch (Exception _ex)
            {
                // Any other exception, including a malformed server URL, is reported as
                // InternalError.
                _logger.LogToFile("     XspManager UploadChunks : " + _ex.Message, LogActionStatus.Success, LogActionType.Warning);

                ErrorOccurredInner(DalvoniaErrorCodes.InternalError, _ex.Message);
                return;
            }
        }

		   /// <summary>
		   /// Copies input into output, from the input's start unless bDeontSeek is set, in which
		   /// case from its current position. Remaining bytes are measured after that optional
		   /// seek, and the buffer is the smaller of 32768 and that remainder: 10,000 remaining
		   /// gives a 10,000-byte buffer. With nothing remaining, the zero-length buffer makes the
		   /// first Read return 0 and nothing is written. Output is left positioned after the
		   /// copied bytes.
		   /// </summary>
		   private void vCopyStream(MemoryStream input, ref MemoryStream output, bool bDeontSeek = false)
        {
            if (!bDeontSeek)
            {
                input.Seek(0, SeekOrigin.Begin);
            }
            byte[] buffer = (input.Length - input.Position >= _DEFAULT_BUFFER_SIZE) ? new byte[_DEFAULT_BUFFER_SIZE] : new byte[input.Length - input.Position];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            output.Flush() ;
        }

        /// <summary>
        /// Splits the data in oInputStream into a returned first part and oRemainingStream. The end
        /// of data is taken from the input's current Position, not its Length, so it is meant to be
        /// called right after the data was written. The remainder is rewound to 0; the returned
        /// stream is left positioned at its end.
        /// </summary>
        private MemoryStream oSplitCompressedStream(MemoryStream oInputStream, out MemoryStream oRemainingStream, int chunkSize)
        {
            oRemainingStream = new MemoryStream();
            
            MemoryStream oOutputStream = new MemoryStream();
            oInputStream.Flush();
            // The data length is the write position at entry; bytes beyond it are never copied.
            long lInputLength = oInputStream.Position;

            oInputStream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[_DEFAULT_BUFFER_SIZE];
            int iTotalBytesRead = 0;
            int iBegin = 0;
            int iBeginOut=0;


            int bytesRead = 0;

            
            // Whole 32768-byte reads continue while the total is below chunkSize, so the first
            // part can exceed chunkSize. For chunkSize 100,000 on 200,000 bytes the output gets
            // 131,072 bytes and the remainder gets 68,928.
            while (iTotalBytesRead < chunkSize)
            {
                // Each read is capped by the bytes left before lInputLength. With 40,000 bytes the
                // reads are 32,768, then 7,232, then 0, which ends the loop.
                bytesRead = oInputStream.Read(buffer, iBegin, (buffer.Length + iTotalBytesRead > lInputLength) ? (int)(lInputLength - iTotalBytesRead) : _DEFAULT_BUFFER_SIZE);
                
                
                iTotalBytesRead += bytesRead;
                if (bytesRead == 0)
                {
                    oOutputStream.Flush();
                    break;
                }
                oOutputStream.Write(buffer, iBeginOut, bytesRead);
            }
            
            byte[] buffer2 = new byte[_DEFAULT_BUFFER_SIZE];
            // Copies everything after the first part into the remainder with the same cap,
            // stopping when the allowed count or the read reaches 0.
            while ((bytesRead = oInputStream.Read(buffer2, 0, (buffer.Length + iTotalBytesRead > lInputLength) ? (int)(lInputLength - iTotalBytesRead) : _DEFAULT_BUFFER_SIZE)) > 0)
            {
                
                oRemainingStream.Write(buffer2, 0, bytesRead);
                iTotalBytesRead += bytesRead;


            }
            
            // The remainder is rewound so the caller can read it from the start; the returned
            // output is not rewound.
            oRemainingStream.Seek(0, SeekOrigin.Begin) ;
            oRemainingStream.Flush() ;
            oOutputStream.Flush() ;

            return oOutputStream;
        }
    }
}
