using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Ionic.Zip;
using JalteTra;
using LanreNor;

namespace Timeline.Online
{
    // The XSPManager members the other parts call: retry and abort state, time stamps and signatures, the file-list XML,
    // the meta functions (GeneralSOAPFunction), the dedup check, the file listing and the compressed upload.
    public partial class XSPManager : XspHandler
    {
        private static int _maxNumberToTry = 3;
        private static volatile bool _abortSignal;
        private bool _bPause;
        private static long _timeDifference;

        public void Abort(bool bUserAbort)
        {
            _bPause = !bUserAbort;
            _abortSignal = true;
        }

        private string GetTimeStamp()
        {
            return DateTime.UtcNow.AddSeconds(_timeDifference).ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The password travels as SHA1(user + password + time stamp), hex.
        public static string SH1(string userName, string password, string timeStamp)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userName + password + timeStamp));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private void FixTimeStamp(string timeDifference, string tempFolder)
        {
            long seconds;
            if (long.TryParse(timeDifference, out seconds))
                _timeDifference = seconds;
            _logger.LogToFile("     XspManager FixTimeStamp TimeDifference: " + _timeDifference, LogActionStatus.Info, LogActionType.Information);
        }

        private void ParseMachineInfo(WebHeaderCollection headers)
        {
            if (headers["MachineStatus"] != null)
                MachineStatusInfoInner(new MachineStatusInfo());
        }

        public static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        // <Files><File><fieldName>value</fieldName>...</File>...</Files>, one element per GSFile field.
        private string ManualSerialization(GSFile[] files)
        {
            StringBuilder sb = new StringBuilder("<Files>");
            foreach (GSFile file in files)
            {
                sb.Append("<File>");
                foreach (FieldInfo field in typeof(GSFile).GetFields())
                {
                    object value = field.GetValue(file);
                    sb.Append("<" + field.Name + ">" + System.Security.SecurityElement.Escape(value == null ? "" : value.ToString()) + "</" + field.Name + ">");
                }
                sb.Append("</File>");
            }
            return sb.Append("</Files>").ToString();
        }

        private GSFile[] DeserializeGSFiles(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNodeList nodes = doc.SelectNodes("//Files/File");
            GSFile[] files = new GSFile[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                object file = new GSFile();
                foreach (XmlNode child in nodes[i].ChildNodes)
                {
                    FieldInfo field = typeof(GSFile).GetField(child.Name);
                    if (field != null)
                        field.SetValue(file, Convert.ChangeType(child.InnerText, field.FieldType));
                }
                files[i] = (GSFile)file;
            }
            return files;
        }

        private byte[] ConvFileToByte(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        private string sEncodeBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private HttpWebRequest oCreateXmlRequest(string serverName, string action, string userName, string password, string machineName, string GUID)
        {
            string timeStamp = GetTimeStamp();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverName);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Accept = "*/*";
            request.UserAgent = _userAgent;
            request.Timeout = GetRequestTimeout(0);
            request.Headers.Add("Action", action);
            request.Headers.Add("TimeStamp", timeStamp);
            if (userName != null)
            {
                request.Headers.Add("Email", userName);
                request.Headers.Add("passWord", SH1(userName, password, timeStamp));
                request.Headers.Add("machineName", machineName);
                request.Headers.Add("MachineGUID", GUID);
            }
            return request;
        }

        // Sends the request with an XML body; returns the reply body, its error code and message.
        private string sPostXml(HttpWebRequest request, string xml, out DalvoniaErrorCodes errorCode, out string errorMessage)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            request.ContentLength = data.Length;
            using (Stream rs = request.GetRequestStream())
                rs.Write(data, 0, data.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                WebHeaderCollection headers = response.Headers;
                errorCode = (DalvoniaErrorCodes)Convert.ToInt32(headers["errorCode"]);
                errorMessage = headers["errorMessage"];
                if (headers["UserFlags"] != null && UserFlagsEventInner != null)
                    UserFlagsEventInner(int.Parse(headers["UserFlags"]));
                if (headers["TimeDifference"] != null)
                    FixTimeStamp(headers["TimeDifference"], _TempFolder);
                ParseMachineInfo(headers);
                return reader.ReadToEnd();
            }
        }

        // Meta functions: POST the client's <Root><Settings><Action>NAME</Action>...</Settings></Root> XML as it is, with the
        // header Action: NAME. The server answers errorCode/errorMessage headers and the XML fragment for Response/Message as body.
        public bool GeneralSOAPFunction(string serverName, string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message, out string actionType)
        {
            message = string.Empty;
            actionType = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(settingsAsXml);
                XmlNode actionNode = doc.SelectSingleNode("//Settings/Action");
                actionType = actionNode != null ? actionNode.InnerText : string.Empty;
                string errorMessage;
                message = sPostXml(oCreateXmlRequest(serverName, actionType, null, null, null, null), settingsAsXml, out errorCode, out errorMessage);
                _logger.LogToFile("     XspManager GeneralSOAPFunction " + actionType + " ErrorCode: " + (int)errorCode, LogActionStatus.Info, LogActionType.Information);
                return errorCode == DalvoniaErrorCodes.Success;
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager GeneralSOAPFunction Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Exception);
                errorCode = ex is WebException ? DalvoniaErrorCodes.XSP_CANNOT_CONNECT_TO_HOST : DalvoniaErrorCodes.InternalError;
                message = string.Empty;
                return false;
            }
        }

        // Dedup: POST the files' records (ManualSerialization); the body comes back as <Files><File ID="id">code</File>...</Files>, in order.
        public void DeDuplicationCheck(string userName, string password, string serverName, string machineName, string GUID, GSFile[] files, int tries)
        {
            try
            {
                DalvoniaErrorCodes errorCode;
                string errorMessage;
                string body = sPostXml(oCreateXmlRequest(serverName, "DeDuplicationCheck", userName, password, machineName, GUID), ManualSerialization(files), out errorCode, out errorMessage);
                if (errorCode != DalvoniaErrorCodes.Success)
                {
                    ErrorOccurredInner(errorCode, errorMessage);
                    return;
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(body);
                XmlNodeList nodes = doc.SelectNodes("//Files/File");
                string[] names = new string[files.Length];
                string[] ids = new string[files.Length];
                DalvoniaErrorCodes[] codes = new DalvoniaErrorCodes[files.Length];
                for (int i = 0; i < files.Length && i < nodes.Count; i++)
                {
                    names[i] = files[i].fileSource;
                    codes[i] = (DalvoniaErrorCodes)Convert.ToInt32(nodes[i].InnerText);
                    ids[i] = nodes[i].Attributes["ID"] != null ? nodes[i].Attributes["ID"].Value : string.Empty;
                }
                FilesDeDuplicationCheckInner(names, codes, ids);
            }
            catch (WebException webEx)
            {
                if (tries < _maxNumberToTry)
                {
                    System.Threading.Thread.Sleep(5000);
                    DeDuplicationCheck(userName, password, serverName, machineName, GUID, files, tries + 1);
                }
                else
                    ErrorOccurredInner(DalvoniaErrorCodes.ConnectionError, webEx.Message);
            }
            catch (Exception ex)
            {
                ErrorOccurredInner(DalvoniaErrorCodes.InternalError, ex.Message);
            }
        }

        // Listing: POST <List Path="dir" SubFolders="True|False"/>; the body is the stored files as ManualSerialization XML.
        public void GetUserListOfFiles(string userName, string password, string serverName, string machineName, string GUID, string directory, bool listSubdirectories)
        {
            try
            {
                DalvoniaErrorCodes errorCode;
                string errorMessage;
                string xml = "<List Path=\"" + System.Security.SecurityElement.Escape(directory) + "\" SubFolders=\"" + listSubdirectories + "\"/>";
                string body = sPostXml(oCreateXmlRequest(serverName, "GetUserListOfFiles", userName, password, machineName, GUID), xml, out errorCode, out errorMessage);
                if (errorCode != DalvoniaErrorCodes.Success)
                    ErrorOccurredInner(errorCode, errorMessage);
                else
                    ListFilesCompleteInner(new List<GSFile>(DeserializeGSFiles(body)));
            }
            catch (Exception ex)
            {
                ErrorOccurredInner(ex is WebException ? DalvoniaErrorCodes.ConnectionError : DalvoniaErrorCodes.InternalError, ex.Message);
            }
        }

        // The compressed upload: the file goes up as a one-entry zip (what restore reads with ZipInputStream), written to the
        // state file <OnlineTemp>/<hash>_Remaing.dat and sent in chunks like any other file; the state files go on completion.
        private void UploadCompressdOntheFlyChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, int tries, string sMachineID, string sUserID)
        {
            OntheflyZipStreamClass OntheflyZipStream = new OntheflyZipStreamClass();
            GSFile zipped = gsFile;
            try
            {
                zipped.sBackupFileSource = OntheflyZipStream.sCompress(gsFile);
            }
            catch (Exception ex)
            {
                bParseResult(new ErrorInfo { gsfFile = gsFile, sErrorMessage = ex.Message, enumErrorCode = DalvoniaErrorCodes.IoError }, true, OntheflyZipStream, null);
                return;
            }
            zipped.isDalvoniaDataArchive = false;
            _bCompressedUpload = true;
            try
            {
                SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, zipped, tries, sMachineID, sUserID);
            }
            finally
            {
                _bCompressedUpload = false;
                OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);
            }
        }

        private bool _bCompressedUpload;
    }

    public class ErrorInfo
    {
        public OnlineHandlerBase.GSFile gsfFile;
        public string sErrorMessage;
        public DalvoniaErrorCodes enumErrorCode;
    }

    // The compressed upload's state files under OnlineTemp.
    public class OntheflyZipStreamClass
    {
        public string sCompress(OnlineHandlerBase.GSFile gsFile)
        {
            string sZipPath = Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, Dalvonia.CommonTypes.HashGenerator.sComputeHashForString(gsFile.fileSource) + "_Remaing.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(sZipPath));
            using (ZipFile zip = new ZipFile())
            {
                if (!string.IsNullOrEmpty(gsFile.sCSEEncPWD))
                {
                    zip.Password = gsFile.sCSEEncPWD;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }
                zip.AddFile(gsFile.sBackupFileSource, "").FileName = Path.GetFileName(gsFile.fileDestination);
                zip.Save(sZipPath);
            }
            return sZipPath;
        }

        public void vDeleteStateFilesOnComplete(string sFilePath)
        {
            BririRo.DalvoniaOnlineManager.vDeleteStateFilesOnComplete(sFilePath);
        }
    }

    // A Stream over a COM IStream (shlwapi SHCreateStreamOnFile), or over the file itself where there is no shlwapi (Mono).
    public class ComStreamWrapper : Stream
    {
        private readonly IStream _stream;
        private readonly FileStream _file;
        private bool _released;

        public ComStreamWrapper(IStream stream) { _stream = stream; }
        public ComStreamWrapper(string path) { _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length
        {
            get
            {
                if (_file != null) return _file.Length;
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                _stream.Stat(out stat, 1);
                return stat.cbSize;
            }
        }
        public override long Position { get { return Seek(0, SeekOrigin.Current); } set { Seek(value, SeekOrigin.Begin); } }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (_file != null) return _file.Seek(offset, origin);
            IntPtr position = Marshal.AllocHGlobal(8);
            try
            {
                _stream.Seek(offset, (int)origin, position);
                return Marshal.ReadInt64(position);
            }
            finally { Marshal.FreeHGlobal(position); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_file != null) return _file.Read(buffer, offset, count);
            byte[] data = offset == 0 ? buffer : new byte[count];
            IntPtr pRead = Marshal.AllocHGlobal(4);
            try
            {
                _stream.Read(data, count, pRead);
                int read = Marshal.ReadInt32(pRead);
                if (offset != 0) Array.Copy(data, 0, buffer, offset, read);
                return read;
            }
            finally { Marshal.FreeHGlobal(pRead); }
        }

        public override void Close()
        {
            if (_file != null) _file.Close();
            else if (_stream != null && !_released) { _released = true; Marshal.ReleaseComObject(_stream); }
            base.Close();
        }

        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }
}
