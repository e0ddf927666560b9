using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    // The hash plugin (IBackupPlugin, after FilesCopier): hashes each file (SHA-256 of its contents, read from the VSS
    // path when one is given) and writes the .gsxml the dedup check sends; success is reported as InvalidResult, the
    // code BackupManager's handlers test for.
    class FilesHashGenerator : BackupPluginBase, IBackupPlugin
    {
        private int nCopyBufferSize = 1024 * 1024;
        private bool bIsEncrypted;
        private string sReadFilePath;
        private string sHash = string.Empty;

        public string Hash { get { return sHash; } }

        public string vProcessFile(FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(fsiSourceFile.FullName, fsiSourceFile.FullName, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(file.sOriginalFilePath, file.sVolumeSource ?? file.SourceFileInfo.FullName, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        public string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bAborted = false;
            sSourceFilePath = sFileName;
            sReadFilePath = String.IsNullOrEmpty(sVolumePath) ? sFileName : sVolumePath;
            try
            {
                sHash = sGenerateHash(sReadFilePath, out bAborted);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("FilesHashGenerator --- cannot hash " + sFileName + " : " + ex.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.FileException);
                vReportCompleted(sFileName, DalvoniaErrorCodes.ZE_BAK_COPY_ERROR, false);
                return string.Empty;
            }
            if (bAborted)
                return string.Empty;
            vReportProgress(sFileName, 100);
            vReportCompleted(sFileName, DalvoniaErrorCodes.InvalidResult, false);
            return sHash;
        }

        private string sGenerateHash(string sFilePath, out bool bAborted)
        {
            bAborted = false;
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream fs = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, nCopyBufferSize, FileOptions.SequentialScan))
            {
                byte[] data = new byte[nCopyBufferSize];
                int nRead;
                while ((nRead = fs.Read(data, 0, data.Length)) > 0)
                {
                    if (bOperationPaused)
                    {
                        bAborted = true;
                        return string.Empty;
                    }
                    sha256.TransformBlock(data, 0, nRead, null, 0);
                }
                sha256.TransformFinalBlock(data, 0, 0);
                return BitConverter.ToString(sha256.Hash).Replace("-", "").ToLower();
            }
        }

        // The .gsxml of the file last hashed; the compressor zips every file (and encrypts it when set), so its flags say so.
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null)
        {
            try
            {
                int nFlags = (int)FileFlags.FlagsNumbers.Compressed | (bIsEncrypted ? (int)FileFlags.FlagsNumbers.Encrypted : 0) | (bIsColdStorage ? (int)FileFlags.FlagsNumbers.ColdStorage : 0);
                vWriteGSXml(sMetaDataFilePath, sSourceFilePath, new FileInfo(sReadFilePath), sHash, nFlags, bIsThumbnail, sSmallThumbnailHash, sLargeThumbnailHash, -1);
                return true;
            }
            catch (Exception ex)
            {
                vReportCompleted(sSourceFilePath, DalvoniaErrorCodes.ZE_BAK_EXP_BACKUP_FILESIZE_ERROR, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + ex.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                return false;
            }
        }

        // OnlineApi/GSXml as FilesCopier writes it, with the hash, flags and sizes the online manager reads.
        internal static void vWriteGSXml(string sMetaDataFilePath, string sSourcePath, FileInfo fiSource, string sHash, int nFlags, bool bIsThumbnail, string sSmallThumbHash, string sLargeThumbHash, long lUploadSize, string sVSSPath = "")
        {
            XmlDocument oxdocGsxml = new XmlDocument();
            oxdocGsxml.AppendChild(oxdocGsxml.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement oXmlElmRoot = oxdocGsxml.CreateElement("OnlineApi");
            oxdocGsxml.AppendChild(oXmlElmRoot);
            XmlElement oxdocGsxmlinfo = oxdocGsxml.CreateElement("GSXml");
            oXmlElmRoot.AppendChild(oxdocGsxmlinfo);
            string[,] values =
            {
                { "SourcePath", sSourcePath },
                { "DestinationPath", "0/" + sSourcePath.Replace(@"\", "/").Replace(":", "") },
                { "IsSystemFile", "False" },
                { "IsThumbnail", bIsThumbnail.ToString() },
                { "UploadSize", (lUploadSize < 0 ? fiSource.Length : lUploadSize).ToString() },
                { "FileCost", fiSource.Length.ToString() },
                { "UncompressedSize", fiSource.Length.ToString() },
                { "FileHash", sHash },
                { "FileModificationDate", fiSource.LastWriteTimeUtc.ToFileTimeUtc().ToString() },
                { "Flags", nFlags.ToString() },
                { "FileAttributes", ((int)fiSource.Attributes).ToString() },
                { "SmallThumbHash", sSmallThumbHash },
                { "LargeThumbHash", sLargeThumbHash },
                { "CallbackPath", sSourcePath },
                { "VSSPath", sVSSPath },
            };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                XmlElement xElement = oxdocGsxml.CreateElement(values[i, 0]);
                xElement.InnerText = values[i, 1];
                oxdocGsxmlinfo.AppendChild(xElement);
            }
            Settings.SaveXml(oxdocGsxml, sMetaDataFilePath);
        }

        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                bIsEncrypted = xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True"
                    && !String.IsNullOrEmpty(xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText);
                return true;
            }
            catch (Exception excepotion)
            {
                vReportError(DalvoniaErrorCodes.ZE_BAK_PLUGIN_ERROR, excepotion.Message);
                return false;
            }
        }
    }
}
