/*
 * Sends remove and rename requests for files to the Dalvonia server over HTTP and reports the
 * outcome through the class's completion and error callbacks. Each public method builds an XML
 * list of paths converted by LinuxToWindows and POSTs it with credential and action headers. It
 * then reads the numeric errorCode and errorMessage response headers and dispatches on them.
 * Timestamp rejections and some web failures trigger a recursive retry that increments tries,
 * until it passes _maxNumberToTry. Every failure ends in ErrorOccurredInner rather than an
 * exception reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.Text;
using System.Windows.Forms;
using JalteTra;
using System.IO;
using Ionic.Zip;
using LanreNor;
using System.Threading;

namespace Timeline.Online
{
    /// <summary>
    /// Web Service Provider for Web Service Upload &amp; Download 
    /// </summary>
    public partial class XSPManager : XspHandler
    {
        #region Operations

        /// <summary>
        /// Only fileName is read to build the request body; the hash, cost and size arrays are
        /// passed unchanged into each retry call. The tries value controls retrying: with a start
        /// of 0 and _maxNumberToTry of 3, timestamp retries run with tries 0 to 4, so there are at
        /// most five attempts.
        /// </summary>
        public void RemoveFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash,
                                 Int64[] fileCost, Int64[] fileCompressedSize, Int64[] fileUnCompressedSize, int tries)
        {
            _logger.LogToFile("     XspManager Remove", LogActionStatus.LOG_FINE, LogActionType.LOG_FINE);
            _logger.LogToFile("     XspManager Remove URI: " + serverName, LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);
            try
            {
                // The timestamp is read once so that the timeStamp header and the value handed to
                // SH1 agree. A retry calls this method again and gets a fresh one.
                string timeStamp = GetTimeStamp();
                string TimeDiff = string.Empty;

                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format Start ", LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);
                // The body has the form <Files><File>path</File>...</Files> with one File element
                // per fileName entry. An empty array still sends an empty Files element.
                XmlDocument xmlData = new XmlDocument();
                XmlNode XmlRootNode = xmlData.CreateElement("Files");
                xmlData.AppendChild(XmlRootNode);
                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode XmlNode = xmlData.CreateElement("File");
                    // Setting InnerText lets XmlDocument escape characters such as & or < that may
                    // appear in a path.
                    XmlNode.InnerText = LinuxToWindows(fileName[i]);
                    XmlRootNode.AppendChild(XmlNode);
                }
                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format End ", LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);


                HttpWebRequest HttpDataRequest = null;
                HttpDataRequest = (HttpWebRequest)WebRequest.Create(serverName);
                HttpDataRequest.Accept = "*/*";
                // The timeout comes from GetRequestTimeout(0), so this request does not depend on
                // the size of the files being removed.
                HttpDataRequest.Timeout = GetRequestTimeout(0);
                // The same GUID is sent twice, under both GUID and MachineGUID.
                HttpDataRequest.Headers.Add("GUID", GUID);
                HttpDataRequest.Headers.Add("timeStamp", timeStamp);
                HttpDataRequest.Headers.Add("Action", "Remove");
                HttpDataRequest.Headers.Add("Email", userName);
                // The password is never sent as given. The header carries SH1 of user name,
                // password and this request's timestamp, so the value changes with each attempt.
                HttpDataRequest.Headers.Add("Password", SH1(userName, password, timeStamp));
                HttpDataRequest.Headers.Add("machineName", machineName);
                HttpDataRequest.Headers.Add("MachineGUID", GUID);

                #region parameters
                // ContentLength is the UTF-8 byte count of the serialized XML, not its character
                // count. Any non-ASCII path makes the two differ.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(xmlData.OuterXml.ToString());
                HttpDataRequest.Method = "POST";
                // HttpWebRequest rejects changes to method, length and headers once
                // GetRequestStream has been called, so all of them are set first.
                HttpDataRequest.ContentLength = data.Length;
                HttpDataRequest.ContentType = "text/xml";
                HttpDataRequest.UserAgent = _userAgent;
                HttpDataRequest.Headers.Add("Accept-Language", "en-us");
                #endregion parameters

                // Writing the body sends the request. GetResponse below blocks until the server
                // answers or the timeout expires.
                Stream requestStream = HttpDataRequest.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                _logger.LogToFile("     XspManager Remove Start waitting Response", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                // For an HTTP error status, GetResponse throws WebException, which goes to the
                // outer catch and not to the switch below.
                using (WebResponse HttpDataResponse = HttpDataRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Remove End waitting Response", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                    WebHeaderCollection headers = (HttpDataResponse).Headers;

                    // If the errorCode or errorMessage header is missing, the indexer returns
                    // null. ToString then throws NullReferenceException, which the outer Exception
                    // handler reports as ERR_INTERNAL_EXCEPTION. A non-numeric code fails the same
                    // way through FormatException.
                    int errorCode = Convert.ToInt32(headers["errorCode"].ToString());
                    string message = headers["errorMessage"].ToString();

                    string errorCodeStr = errorCode.ToString();
                    // Convert.ToInt32 turns a missing Content-Length header into 0 instead of
                    // throwing.
                    string s = headers["Content-Length"];
                    int num = Convert.ToInt32(s);
                    using (Stream streamMarker = HttpDataResponse.GetResponseStream())
                    {

                        if (streamMarker != null)
                        {
                            using (StreamReader readerMarker = new StreamReader(streamMarker, System.Text.Encoding.UTF8))
                            {
                                // The body is read and thrown away, because the result is taken
                                // from the response headers alone.
                                readerMarker.ReadToEnd();
                                try
                                {
                                    // Only the header's presence is tested. MachineStatusInfoInner
                                    // receives a newly built MachineStatusInfo, not the header's
                                    // value.
                                    if (headers["MachineStatus"] != null)
                                    {
                                        MachineStatusInfoInner(new MachineStatusInfo());
                                    }

                                    _logger.LogToFile("     XspManager Remove ErrorCode: " + errorCodeStr, LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);
                                    // The header value is cast to DalvoniaErrorCodes. Codes that
                                    // are not explicitly listed fall to the default case, and C#
                                    // allows the cast even when no matching enum member exists.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCodeStr))
                                    {
                                        case DalvoniaErrorCodes.ERR_RESPONSE_SUCCESS:
                                            // On success the original Linux-format names are
                                            // reported, not the converted ones sent in the body.
                                            RemoveMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_RESPONSE_SUCCESS, message, fileName);
                                            break;
                                        case DalvoniaErrorCodes.ERR_NO_VALID_USER:
                                            _logger.LogToFile("     XspManager Remove Authentication Error (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_NO_VALID_USER, message);
                                            break;
                                        case DalvoniaErrorCodes.ERR_IO_EXCEPTION:
                                            _logger.LogToFile("     XspManager Remove IO Error (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_IO_EXCEPTION, message);
                                            break;
                                        case DalvoniaErrorCodes.ERR_INVALID_TIMESTAMP:
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"], LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            // TimeDiff stays empty when the server sends no
                                            // TimeDifference header, and FixTimeStamp is still
                                            // called with that empty string.
                                            if (headers["TimeDifference"] != null)
                                            {
                                                TimeDiff = headers["TimeDifference"].ToString();
                                            }
                                            // FixTimeStamp runs before the retry so that the next
                                            // call's GetTimeStamp can reflect the correction.
                                            FixTimeStamp(TimeDiff, _TempFolder);
                                            // The retry is a nested call made inside the using
                                            // blocks, so this response and its stream remain open
                                            // until the retry returns. Once tries exceeds
                                            // _maxNumberToTry, the timestamp error is reported
                                            // instead.
                                            if (tries <= _maxNumberToTry)
                                            {
                                                RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                            }
                                            else
                                            {
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INVALID_TIMESTAMP, message);
                                            }
                                            break;
                                        case DalvoniaErrorCodes.ERR_SETTING_FAILED:
                                            _logger.LogToFile("     XspManager Remove Settings Error (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_SETTING_FAILED, message);
                                            break;
                                        case DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION:
                                            _logger.LogToFile("     XspManager Remove Internal Exception (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, message);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Remove (Server Side) : " + errorCodeStr, LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            // Unknown codes are still reported through
                                            // ErrorOccurredInner with the server's message, so
                                            // callers always receive some notification.
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCodeStr), message);
                                            break;
                                    }
                                }
                                catch (WebException webEx)
                                {
                                    _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                                    // This handler covers WebException thrown while the status is
                                    // being dispatched. Before retrying it waits five seconds on
                                    // the calling thread, which blocks that thread, and a UI
                                    // thread too if it is one.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager Remove WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_INFO, LogActionType.LOG_WARNING);
                                        Thread.Sleep(5000);
                                        RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                    }
                                    else
                                    {
                                        // The message passed here is the server's errorMessage
                                        // header, not the exception text.
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_WEB_EXCEPTION, message);
                                    }
                                }
                            }

                        }
                        streamMarker.Close();
                    }

                    HttpDataResponse.Close();
                }
            }
            catch (IOException ioEx)
            {
                // IOException from writing the request or reading the response is reported as
                // ERR_IO_EXCEPTION, with no retry.
                _logger.LogToFile("     XspManager Remove: " + ioEx.Message, LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_IO_EXCEPTION, ioEx.Message);
            }
            catch (WebException webEx)
            {
                _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                _logger.LogToFile("     XspManager Remove WebException ", LogActionStatus.LOG_INFO, LogActionType.LOG_WARNING);
                // In this method a WebException reaching the outer level is reported at once with
                // the exception's own message. RenameFiles retries at this point instead.
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_WEB_EXCEPTION, webEx.Message);
            }
            catch (Exception ex)
            {
                // This catch-all turns any other failure, including the header parsing errors
                // above, into ERR_INTERNAL_EXCEPTION, so no exception reaches the caller.
                _logger.LogToFile("     XspManager Remove: " + ex.Message, LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, ex.Message);
            }

        }

        /// <summary>
        /// Each Paths entry maps an existing path (key) to its new path (value). Because the keys
        /// form a dictionary, no source path can appear twice. Retry rules match RemoveFiles,
        /// except that a WebException from GetResponse is retried here as well.
        /// </summary>
        public void RenameFiles(string userName, string password, string serverName, string machineName, string GUID,
                                Dictionary<string, string> Paths, int tries)
        {
            _logger.LogToFile("     XspManager Rename", LogActionStatus.LOG_FINE, LogActionType.LOG_FINE);
            _logger.LogToFile("     XspManager Rename URI: " + serverName, LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);
            try
            {
                // FileNames is sized to Paths.Count and filled in the dictionary's enumeration
                // order. It later carries the unconverted source paths to the completion callback.
                string[] FileNames = new string[Paths.Count];
                int n = 0;
                string timeStamp = GetTimeStamp();
                string TimeDiff = string.Empty;

                _logger.LogToFile("     XspManager Rename Convert Pahts from Linux to Windows Format Start ", LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);
                XmlDocument xmlData = new XmlDocument();
                XmlNode XmlRootNode = xmlData.CreateElement("Files");
                xmlData.AppendChild(XmlRootNode);
                // Each entry becomes <File Path="old" NewPath="new"/>. Because both paths are
                // attributes, XmlDocument escapes quotes and ampersands in them.
                foreach (KeyValuePair<string, string> pair in Paths)
                {
                    XmlNode XmlNode = xmlData.CreateElement("File");
                    XmlAttribute XmlAttrib = xmlData.CreateAttribute("Path");
                    XmlAttrib.Value = LinuxToWindows(pair.Key);
                    XmlNode.Attributes.Append(XmlAttrib);
                    XmlAttribute XmlAttribNewPath = xmlData.CreateAttribute("NewPath");
                    XmlAttribNewPath.Value = LinuxToWindows(pair.Value);
                    XmlNode.Attributes.Append(XmlAttribNewPath);

                    XmlRootNode.AppendChild(XmlNode);
                    // The key stored here is the original Linux-format path, not the converted one
                    // written into the attribute.
                    FileNames[n] = pair.Key;
                    n++;
                }
                _logger.LogToFile("     XspManager Rename Convert Paths from Linux to Windows Format End ", LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);

                HttpWebRequest HttpDataRequest = null;
                HttpDataRequest = (HttpWebRequest)WebRequest.Create(serverName);
                HttpDataRequest.Accept = "*/*";
                HttpDataRequest.Timeout = GetRequestTimeout(0);
                // Unlike RemoveFiles, this request sends BuildNumber and no GUID header, so the
                // machine is identified only by MachineGUID.
                HttpDataRequest.Headers.Add("BuildNumber", (_BuildNumber).ToString());
                HttpDataRequest.Headers.Add("timeStamp", timeStamp);
                HttpDataRequest.Headers.Add("Email", userName);
                // The Password header is derived from this attempt's timestamp in the same way as
                // in RemoveFiles, so it must be sent together with the matching timeStamp header.
                HttpDataRequest.Headers.Add("Password", SH1(userName, password, timeStamp));
                HttpDataRequest.Headers.Add("machineName", machineName);
                HttpDataRequest.Headers.Add("MachineGUID", GUID);
                HttpDataRequest.Headers.Add("Action", "Rename");

                #region parameters
                byte[] data = System.Text.Encoding.UTF8.GetBytes(xmlData.OuterXml.ToString());
                HttpDataRequest.Method = "POST";
                HttpDataRequest.ContentLength = data.Length;
                HttpDataRequest.ContentType = "text/xml";
                HttpDataRequest.UserAgent = _userAgent;
                HttpDataRequest.Headers.Add("Accept-Language", "en-us");
                #endregion parameters

                // Headers, length and content type are already final, because HttpWebRequest
                // rejects changes to them once the request stream has been obtained.
                Stream requestStream = HttpDataRequest.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                _logger.LogToFile("     XspManager Rename Start waitting Response", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                // The cast to HttpWebResponse holds for http and https URIs. Another scheme in
                // serverName would make it throw InvalidCastException, which the catch-all reports
                // as ERR_INTERNAL_EXCEPTION.
                using (HttpWebResponse HttpDataResponse = (HttpWebResponse)HttpDataRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Rename End waitting Response", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                    WebHeaderCollection headers = (HttpDataResponse).Headers;

                    // A missing errorCode or errorMessage header ends in the generic
                    // ERR_INTERNAL_EXCEPTION path, as in RemoveFiles.
                    int errorCode = Convert.ToInt32(headers["errorCode"].ToString());
                    string message = headers["errorMessage"].ToString();

                    string errorCodeStr = errorCode.ToString();
                    string s = headers["Content-Length"];
                    int num = Convert.ToInt32(s);
                    using (Stream streamMarker = HttpDataResponse.GetResponseStream())
                    {

                        if (streamMarker != null)
                        {
                            using (StreamReader readerMarker = new StreamReader(streamMarker, System.Text.Encoding.UTF8))
                            {
                                // The body is drained unread, because the outcome is decided only
                                // by the errorCode header.
                                readerMarker.ReadToEnd();
                                try
                                {
                                    // The MachineStatus header acts only as a trigger. Its content
                                    // is not parsed.
                                    if (headers["MachineStatus"] != null)
                                    {
                                        MachineStatusInfoInner(new MachineStatusInfo());
                                    }

                                    _logger.LogToFile("     XspManager Rename ErrorCode: " + errorCodeStr, LogActionStatus.LOG_INFO, LogActionType.LOG_NONE);
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCodeStr))
                                    {
                                        case DalvoniaErrorCodes.ERR_RESPONSE_SUCCESS:
                                            // On success the callback receives the source paths
                                            // collected in FileNames, in the same order as the XML
                                            // elements.
                                            RenameMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_RESPONSE_SUCCESS, message, FileNames);
                                            break;
                                        case DalvoniaErrorCodes.ERR_NO_VALID_USER:
                                            _logger.LogToFile("     XspManager Rename Authentication Error (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_NO_VALID_USER, message);
                                            break;
                                        case DalvoniaErrorCodes.ERR_IO_EXCEPTION:
                                            _logger.LogToFile("     XspManager Rename IO Error (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_IO_EXCEPTION, message);
                                            break;
                                        case DalvoniaErrorCodes.ERR_INVALID_TIMESTAMP:
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"], LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            if (headers["TimeDifference"] != null)
                                            {
                                                TimeDiff = headers["TimeDifference"].ToString();
                                            }
                                            // As in RemoveFiles, the clock correction is applied
                                            // before the recursive retry so that the next
                                            // GetTimeStamp call can use it.
                                            FixTimeStamp(TimeDiff, _TempFolder);
                                            // For example, with tries starting at 0 and
                                            // _maxNumberToTry at 2, the calls run with tries 0, 1,
                                            // 2 and 3, and the fourth timestamp rejection is then
                                            // reported as ERR_INVALID_TIMESTAMP.
                                            if (tries <= _maxNumberToTry)
                                            {
                                                RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                            }
                                            else
                                            {
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INVALID_TIMESTAMP, message);
                                            }
                                            break;
                                        case DalvoniaErrorCodes.ERR_SETTING_FAILED:
                                            _logger.LogToFile("     XspManager Rename Settings Error (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_SETTING_FAILED, message);
                                            break;
                                        case DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION:
                                            _logger.LogToFile("     XspManager Rename Internal Exception (Server Side)", LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, message);
                                            break;
                                        // Codes not listed above are forwarded unchanged as
                                        // DalvoniaErrorCodes values together with the server's
                                        // message.
                                        default:
                                            _logger.LogToFile("     XspManager Rename (Server Side) : " + errorCodeStr, LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCodeStr), message);
                                            break;
                                    }
                                }
                                catch (WebException webEx)
                                {
                                    _logger.LogToFile("     XspManager Rename Web Exception", LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                                    // The five-second pause and the retry run while this response
                                    // is still held open by the enclosing using blocks.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager Rename WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_INFO, LogActionType.LOG_WARNING);
                                        Thread.Sleep(5000);
                                        RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_WEB_EXCEPTION, message);
                                    }
                                }
                            }
                            // Close is called inside the null check. The enclosing using block
                            // disposes the stream again afterwards, which Stream permits.
                            streamMarker.Close();
                        }
                    }

                    HttpDataResponse.Close();
                }
            }
            catch (IOException ioEx)
            {
                // I/O failures are reported at once as ERR_IO_EXCEPTION and are never retried.
                _logger.LogToFile("     XspManager Rename: " + ioEx.Message, LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_IO_EXCEPTION, ioEx.Message);
            }
            catch (WebException webEx)
            {
                // The logged WebExceptionStatus, such as Timeout or ProtocolError, distinguishes
                // network failures from HTTP error statuses raised by GetResponse.
                _logger.LogToFile("     XspManager Rename Web Exception: " + webEx.Status, LogActionStatus.LOG_FINE, LogActionType.LOG_NONE);
                // Both network failures and HTTP error statuses are retried here, after five
                // seconds, using the same tries limit as the timestamp case. Only the last
                // failure's message reaches ErrorOccurredInner.
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogToFile("     XspManager Rename WebException Number of Tries: " + tries.ToString(), LogActionStatus.LOG_INFO, LogActionType.LOG_WARNING);
                    Thread.Sleep(5000);
                    RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_WEB_EXCEPTION, webEx.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including a failed header parse or response cast, is
                // reported as ERR_INTERNAL_EXCEPTION, and the method returns normally.
                _logger.LogToFile("     XspManager Rename: " + ex.Message, LogActionStatus.LOG_INFO, LogActionType.LOG_FINE);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_EXCEPTION, ex.Message);
            }


        }

        #endregion Operations

    }
}
