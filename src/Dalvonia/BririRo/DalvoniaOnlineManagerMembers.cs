using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using LanreNor;
using JalteTra;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;

namespace BririRo
{
    // The online manager's members the other partial files call: its fields, the request readers (vFill.../vLoad...),
    // the plugin factory, the encoders, and vSendPipeMessage, which (the manager now running in the caller's process)
    // turns each response document into the matching SharedEvents event, synchronously.
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        private volatile bool bAbort;
        private volatile bool bDownloadAbort;
        private ManualResetEvent _AbortSpeedCalculation = new ManualResetEvent(false);
        private Thread _UploadBandWidthMonitorThread;
        private static object LogCreationLock = new object();

        public override event DeleteFilesCompleteDelegate DeleteFilesComplete;

        private void vSendPipeMessage(string sXml, bool bMustSend)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXml);
                XmlElement res = (XmlElement)doc.SelectSingleNode("OnlineApi/Response");
                switch (res.GetAttribute("type"))
                {
                    case "MetaResult":
                    case "CreateUserResult":
                        if (MetaFunctionCompleteEvent != null) MetaFunctionCompleteEvent(sXml);
                        break;
                    case "Error":
                        if (ErrorOccurred != null) ErrorOccurred((DalvoniaErrorCodes)Convert.ToInt32(sText(res, "ErrorCode")), sText(res, "Message"));
                        break;
                    case "UploadProgress":
                        if (UploadProgress != null)
                            UploadProgress(sText(res, "File/Path"), Convert.ToInt64(sText(res, "File/CompletedSize")), Convert.ToInt64(sText(res, "File/TotalSize")),
                                Convert.ToInt32(res.GetAttribute("Count")), 0, 0, Convert.ToBoolean(res.GetAttribute("isVerify")));
                        break;
                    case "UploadComplete":
                        {
                            List<UploadedFileInfo> files = new List<UploadedFileInfo>();
                            List<DalvoniaErrorCodes> codes = new List<DalvoniaErrorCodes>();
                            foreach (XmlElement file in res.SelectNodes("File"))
                            {
                                files.Add(new UploadedFileInfo
                                {
                                    sFileName = sText(file, "Path"),
                                    sFileGUID = sText(file, "FileGUID"),
                                    lFileSize = Convert.ToInt64(sText(file, "FileSize")),
                                    lModificationDate = Convert.ToInt64(sText(file, "MDate")),
                                    nFileFlags = Convert.ToInt64(sText(file, "Flags")),
                                    sCachePath = sText(file, "CachePath")
                                });
                                codes.Add((DalvoniaErrorCodes)Convert.ToInt32(sText(file, "ErrorCode")));
                            }
                            if (files.Count > 0 && UploadMultiFilesComplete != null) UploadMultiFilesComplete(files.ToArray(), codes.ToArray());
                            break;
                        }
                    case "SpeedInfo":
                        if (ReportSpeedEvent != null) ReportSpeedEvent(Convert.ToDouble(sText(res, "UploadSpeed")));
                        break;
                    case "CheckDeDuplicationFailed":
                        {
                            XmlNodeList files = res.SelectNodes("File");
                            string[] names = new string[files.Count], guids = new string[files.Count], ids = new string[files.Count];
                            DalvoniaErrorCodes[] codes = new DalvoniaErrorCodes[files.Count];
                            for (int i = 0; i < files.Count; i++)
                            {
                                names[i] = sText(files[i], "Path");
                                guids[i] = sText(files[i], "FileGUID");
                                ids[i] = sText(files[i], "FileID");
                                codes[i] = (DalvoniaErrorCodes)Convert.ToInt32(sText(files[i], "ErrorCode"));
                            }
                            if (FilesDeDuplicationCheck != null) FilesDeDuplicationCheck(names, codes, guids, ids);
                            break;
                        }
                    case "DedupQueueComplete":
                        if (CheckDeDupQueCompleteEvent != null) CheckDeDupQueCompleteEvent();
                        break;
                    case "UserFlagsUpdate":
                        if (UserFlagsUpdateEvent != null) UserFlagsUpdateEvent(Convert.ToInt32(sText(res, "Flag")));
                        break;
                    case "WebDeletedFiles":
                        {
                            List<string> files = new List<string>();
                            foreach (XmlNode file in res.SelectNodes("WebDeletedFiles//File"))
                                files.Add(file.InnerText);
                            if (WebDeletedFilesCompleteEvent != null) WebDeletedFilesCompleteEvent(files);
                            break;
                        }
                    case "DeleteComplete":
                        {
                            Dictionary<string, bool> files = new Dictionary<string, bool>();
                            foreach (XmlNode file in res.SelectNodes("File"))
                            {
                                string sSuccess = sText(file, "Success");
                                files[sText(file, "Path")] = sSuccess == bool.TrueString || sSuccess == DalvoniaErrorCodes.Success.ToString();
                            }
                            if (DeleteFilesComplete != null) DeleteFilesComplete(files);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogException("vSendPipeMessage: " + ex.Message, ex);
            }
        }

        private static string sText(XmlNode node, string sPath)
        {
            XmlNode found = node.SelectSingleNode(sPath);
            return found == null ? string.Empty : found.InnerText;
        }

        // Reports the error; a lost connection pauses until the resume timer retries, any other error pauses the queue.
        private void vSendErrorMessage(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            XmlDocument xmlDoc = xmlDocBuildResponse("Error", sGUID, nID);
            XmlElement xmlResponse = (XmlElement)xmlDoc.SelectSingleNode("OnlineApi/Response");
            XmlElement errorEle = xmlDoc.CreateElement("ErrorCode");
            errorEle.InnerText = Convert.ToInt32(errorCode).ToString();
            xmlResponse.AppendChild(errorEle);
            XmlElement messageEle = xmlDoc.CreateElement("Message");
            messageEle.InnerText = sErrorMessage;
            xmlResponse.AppendChild(messageEle);
            bIsInternalException = errorCode == DalvoniaErrorCodes.InternalException;
            if (bIsInternalException)
                sLastInternalExceptionMessage = sErrorMessage;
            vSendPipeMessage(xmlDoc.OuterXml, true);
            vProcessPuaseAction();
            if (errorCode == DalvoniaErrorCodes.ConnectionError && oConnectionResumeTimer != null)
                oConnectionResumeTimer.Enabled = true;
        }

        // The plugin (Client@Name, e.g. XspHandler) is a class of this assembly; it takes the log settings.
        private OnlineHandlerBase CreateOnlineInstance(string sPluginPath, string sClassName)
        {
            try
            {
                Type type = Type.GetType(sClassName) ?? System.Reflection.Assembly.LoadFrom(sPluginPath).GetType(sClassName);
                return (OnlineHandlerBase)Activator.CreateInstance(type, logSettings);
            }
            catch (Exception ex)
            {
                ologger.LogException("Cannot create the online plugin " + sClassName, ex);
                return null;
            }
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private string sEncodeBase64(string sText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText ?? string.Empty));
        }

        private string sEncodeTo64(string sText)
        {
            return sEncodeBase64(sText);
        }

        private string sDecodeFrom64(string sEncoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(sEncoded));
        }

        private int nSerializeActionFileList()
        {
            try
            {
                lock (oSerialzerLock)
                    using (FileStream fs = new FileStream(Path.Combine(oSettings.StatePath, "OnlineManager.dat"), FileMode.Create))
                        new BinaryFormatter().Serialize(fs, new List<OnlineFile>(lstActionFiles.Values));
                return 0;
            }
            catch (Exception ex)
            {
                ologger.LogException("nSerializeActionFileList", ex);
                return -99;
            }
        }

        private string sGetClientXML(XmlDocument xdoc)
        {
            XmlNode node = xdoc.SelectSingleNode("OnlineApi/Action/ClientXml");
            return node == null ? null : node.InnerXml;
        }

        private string[] sGetUploadedFilesTempDir(XmlDocument xdoc, bool bUpload)
        {
            XmlNode node = xdoc.SelectSingleNode(bUpload ? "OnlineApi/Action/UploadDirectory" : "OnlineApi/Action/DeDupTempDirDirectory");
            return node == null ? null : new string[] { node.InnerText };
        }

        private string[] sGetDirectoryListOperationSettings(XmlDocument xdoc)
        {
            XmlNode node = xdoc.SelectSingleNode("OnlineApi/Action/Directory");
            return node == null ? null : new string[] { node.InnerText, ((XmlElement)node).GetAttribute("SubDirectories").ToLower() };
        }

        private void vFillUploadListFromResumeXML(XmlDocument xdoc, bool bResumeFlag)
        {
            string[] sDirs = sGetUploadedFilesTempDir(xdoc, true);
            if (sDirs == null)
                return;
            lock (lstUploadTempDirPaths)
                if (!lstUploadTempDirPaths.Contains(sDirs[0]))
                    lstUploadTempDirPaths.Add(sDirs[0]);
            vLoadFilesFromBackupCacheFolder(sDirs[0]);
        }

        private void vLoadFilesFromBackupCacheFolder(string sDirectory)
        {
            if (!Directory.Exists(sDirectory))
                return;
            lock (GSXMLzScanningLock)
                foreach (string sGSXml in Directory.GetFiles(sDirectory, "*.GSxml", SearchOption.AllDirectories))
                    vLoadGSXMLFilesForTDB(sGSXml);
        }

        // Reads one <OnlineApi><GSXml>...</GSXml></OnlineApi> file into the upload queue (keyed by its SourcePath).
        private void vLoadGSXMLFilesForTDB(string sGSXmlPath)
        {
            if (!sGSXmlPath.EndsWith(".GSxml", StringComparison.OrdinalIgnoreCase) || !File.Exists(sGSXmlPath))
                return;
            XmlDocument doc = new XmlDocument();
            doc.Load(sGSXmlPath);
            XmlNode gs = doc.SelectSingleNode("OnlineApi/GSXml");
            OnlineFile oFile = new OnlineFile();
            oFile.FileName = sGSXmlPath.Substring(0, sGSXmlPath.Length - ".GSxml".Length);
            oFile.FileSource = sText(gs, "SourcePath");
            if (lstActionFiles.ContainsKey(oFile.FileSource))
                return;
            oFile.FileDestination = sText(gs, "DestinationPath");
            oFile.CallBackPath = sText(gs, "CallbackPath");
            oFile.VSSPath = sText(gs, "VSSPath");
            oFile.IsSystemFile = sText(gs, "IsSystemFile") == bool.TrueString;
            oFile.IsThumbnailFile = sText(gs, "IsThumbnail") == bool.TrueString;
            oFile.FileSize = lNumber(gs, "UploadSize");
            oFile.FileCost = lNumber(gs, "FileCost");
            oFile.FileHash = sText(gs, "FileHash");
            oFile.FileFlags = (uint)lNumber(gs, "Flags");
            oFile.FilesAttributes = (uint)lNumber(gs, "FileAttributes");
            oFile.FileUnCompressedSize = gs.SelectSingleNode("UncompressedSize") != null ? lNumber(gs, "UncompressedSize") : oFile.FileSize;
            oFile.FileCompressedSize = gs.SelectSingleNode("CompressedSize") != null ? lNumber(gs, "CompressedSize") : oFile.FileSize;
            oFile.FileModifcationDate = lNumber(gs, "FileModificationDate");
            oFile.SmallThumbHash = sText(gs, "SmallThumbHash");
            oFile.LargeThumbHash = sText(gs, "LargeThumbHash");
            oFile.ExifInfostringsAsXML = sText(gs, "ExifData");
            oFile.DisableMerge = sText(gs, "DisableMerge") == bool.TrueString;
            oFile.MachineKey = sText(gs, "MachineKey");
            oFile.IsDalvoniaDataArchive = sText(gs, "IsDalvoniaDataArchive") == bool.TrueString;
            oFile.CSEGGUID = sText(gs, "CSEGUID");
            oFile.CSEEncPWD = sText(gs, "CSEPWD");
            oFile.OnlineAction = OnlineAction.Upload;
            oFile.FileStatus = OnlineFileStatus.Pending;
            lock (oLockObject)
            {
                if (lstFilesToBeUploaded == null)
                    lstFilesToBeUploaded = new List<OnlineFile>();
                lock (lstActionFiles) lstActionFiles.Add(oFile.FileSource, oFile);
                lock (lstFilesToBeUploaded) lstFilesToBeUploaded.Add(oFile);
                nOriginalUploadedCount++;
            }
        }

        private static long lNumber(XmlNode node, string sPath)
        {
            string sValue = sText(node, sPath);
            return string.IsNullOrEmpty(sValue) ? 0 : Convert.ToInt64(sValue);
        }

        // <File><Source>URL</Source><Destination>path</Destination><FiledID>n</FiledID><FileSize>n</FileSize></File>..., keyed by Destination.
        private void vFillDownloadFromLinkFilesLists(XmlDocument xdoc)
        {
            if (lstFilesToBeDownloiadedFromLink == null)
                lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
            foreach (XmlNode file in xdoc.SelectNodes("OnlineApi/Action/File"))
            {
                OnlineFile oFile = new OnlineFile();
                oFile.FileSource = sText(file, "Source");
                oFile.FileDestination = sText(file, "Destination");
                oFile.FiledID = Convert.ToUInt64("0" + sText(file, "FiledID"));
                oFile.FileSize = lNumber(file, "FileSize");
                oFile.OnlineAction = OnlineAction.Download;
                oFile.FileStatus = OnlineFileStatus.Pending;
                lock (lstActionFiles)
                {
                    if (lstActionFiles.ContainsKey(oFile.FileDestination))
                        continue;
                    lstActionFiles.Add(oFile.FileDestination, oFile);
                }
                lock (lstFilesToBeDownloiadedFromLink) lstFilesToBeDownloiadedFromLink.Add(oFile);
                nOriginalDownloadCount++;
            }
        }

        // delete: <Path FileHash FileCost UncompressedSize CompressedSize>path</Path>...; purge files hold the same elements.
        private void vFillDeletedFilesLists(XmlDocument xdoc, bool bResumeFlag)
        {
            if (lstFilesToBeDeleted == null)
                lstFilesToBeDeleted = new List<OnlineFile>();
            if (lstDeletedFilesNames == null)
                lstDeletedFilesNames = new List<string>();
            foreach (XmlElement path in xdoc.SelectNodes("//Path"))
            {
                OnlineFile oFile = new OnlineFile();
                oFile.FileSource = path.InnerText;
                oFile.FileHash = path.GetAttribute("FileHash");
                oFile.FileCost = Convert.ToInt64("0" + path.GetAttribute("FileCost"));
                oFile.FileUnCompressedSize = Convert.ToInt64("0" + path.GetAttribute("UncompressedSize"));
                oFile.FileCompressedSize = Convert.ToInt64("0" + path.GetAttribute("CompressedSize"));
                oFile.OnlineAction = OnlineAction.Delete;
                lock (lstActionFiles)
                {
                    if (lstActionFiles.ContainsKey(oFile.FileSource))
                        continue;
                    lstActionFiles.Add(oFile.FileSource, oFile);
                }
                lstFilesToBeDeleted.Add(oFile);
                lstDeletedFilesNames.Add(oFile.FileSource);
            }
        }

        private void vFillRenamedFilesLists(XmlDocument xdoc, bool bResumeFlag)
        {
            lstFilesToBeRenamed = new Dictionary<string, string>();
            foreach (XmlElement path in xdoc.SelectNodes("OnlineApi/Action/Path"))
                lstFilesToBeRenamed[path.GetAttribute("OldName")] = path.GetAttribute("NewName");
        }

        private void vFillRemovedFilesLists(XmlDocument xdoc, bool bResumeFlag)
        {
            lstFilesToBeRemoved = new List<string>();
            foreach (XmlElement path in xdoc.SelectNodes("OnlineApi/Action/Path"))
                lstFilesToBeRemoved.Add(path.GetAttribute("Path"));
        }

        // The dedup folder holds .GSxml files like the upload cache; each is queued under SourcePath + "|DeDup".
        private void vFillCheckDeDuplicationFilesLists(string sDirectory, bool bResumeFlag)
        {
            if (lstFilesToBeCheckedForDeDuplication == null)
                lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
            if (!Directory.Exists(sDirectory))
                return;
            foreach (string sGSXml in Directory.GetFiles(sDirectory, "*.GSxml", SearchOption.AllDirectories))
            {
                XmlDocument doc = new XmlDocument();
                try { doc.Load(sGSXml); }
                catch (XmlException) { continue; } // still being written: the next check reads it
                XmlNode gs = doc.SelectSingleNode("OnlineApi/GSXml");
                OnlineFile oFile = new OnlineFile();
                oFile.FileName = sGSXml.Substring(0, sGSXml.Length - ".GSxml".Length);
                oFile.FileSource = sText(gs, "SourcePath") + "|DeDup";
                oFile.FileDestination = sText(gs, "DestinationPath");
                oFile.FileSize = lNumber(gs, "UploadSize");
                oFile.FileCost = lNumber(gs, "FileCost");
                oFile.FileHash = sText(gs, "FileHash");
                oFile.FileFlags = (uint)lNumber(gs, "Flags");
                oFile.FileModifcationDate = lNumber(gs, "FileModificationDate");
                lock (lstActionFiles)
                {
                    if (lstActionFiles.ContainsKey(oFile.FileSource))
                        continue;
                    lstActionFiles.Add(oFile.FileSource, oFile);
                }
                lstFilesToBeCheckedForDeDuplication.Add(oFile);
            }
        }

        // The zip fallback for plugins without a multi-file upload; XspHandler has one, so it is never reached: no zip.
        private FileInfo vCompressFiles(Dictionary<string, OnlineFile> oDicFiles, string sTempDirectory, int nBufferSize, string sGUID)
        {
            return null;
        }
    }
}
