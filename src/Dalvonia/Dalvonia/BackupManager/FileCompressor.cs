using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using Ionic.Zip;
using LanreNor;

namespace Dalvonia.BackupManager
{
    // The compressor plugin (IBackupPlugin, after FilesCopier): puts each file into the backup cache as a one-entry zip
    // (the compression level of its settings, the encryption password when the backup is encrypted), the form restore
    // unzips; a copy-only call (the block-level base) copies it as it is. Success is reported as InvalidResult, the
    // code BackupManager's handlers test for.
    class FileCompressor : BackupPluginBase, IBackupPlugin
    {
        private string sDestinationFolderPath;
        private bool bPreserveSourceFileName;
        private bool bIsEncrypted;
        private string sEncryptionPassWord;
        private int nCompressionLevel;

        public string Hash { get { return string.Empty; } }

        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            CompressorFileInfo file = new CompressorFileInfo();
            file.SourceFileInfo = fsiFile;
            file.sOriginalFilePath = fsiFile.FullName;
            return vProcessFile(file, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        public string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            CompressorFileInfo file = new CompressorFileInfo();
            file.SourceFileInfo = new FileInfo(sFileName);
            file.sOriginalFilePath = sFileName;
            file.sVolumeSource = sVolumePath;
            return vProcessFile(file, sDestinationPath, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        // sDestinationPath: a name in the cache folder (the source's extension is added), or a full path.
        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bAborted = false;
            sSourceFilePath = file.sOriginalFilePath;
            string sReadPath = String.IsNullOrEmpty(file.sVolumeSource) ? file.SourceFileInfo.FullName : file.sVolumeSource;
            string sFilePath = Path.IsPathRooted(sDestinationPath) ? sDestinationPath
                : Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? file.SourceFileInfo.Name : sDestinationPath + file.SourceFileInfo.Extension);
            bool bCancelled = false;
            try
            {
                if (bCopyOnly)
                {
                    File.Copy(sReadPath, sFilePath, true);
                    return sFilePath;
                }
                using (FileStream fsSource = new FileStream(sReadPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (ZipFile zip = new ZipFile())
                {
                    zip.CompressionLevel = (Ionic.Zlib.CompressionLevel)nCompressionLevel;
                    if (bIsEncrypted)
                        zip.Password = sEncryptionPassWord;
                    zip.AddEntry(Path.GetFileName(file.sOriginalFilePath), fsSource);
                    zip.SaveProgress += (sender, e) =>
                    {
                        if (bOperationPaused)
                            e.Cancel = bCancelled = true;
                        else if (e.EventType == ZipProgressEventType.Saving_EntryBytesRead && e.TotalBytesToTransfer > 0)
                            vReportProgress(file.sOriginalFilePath, e.BytesTransferred * 100.0 / e.TotalBytesToTransfer);
                    };
                    zip.Save(sFilePath);
                }
                if (bCancelled)
                {
                    bAborted = true;
                    File.Delete(sFilePath);
                    return string.Empty;
                }
                bool bMetaDataWritten = false;
                if (bGenerateMetaData)
                {
                    bool bIsColdStorage = CSVal != null && Settings.ValidateColdStorageitem(CSVal.IsColdStorageFile(file.sOriginalFilePath));
                    bMetaDataWritten = bGenerateMetaDataFile(sFilePath + ".GSxml", false, string.Empty, bIsColdStorage, file);
                }
                // Seeding to a drive (CES): the file's description beside it, and its entry in the drive's signature list.
                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled && (bGenerateMetaData ? bMetaDataWritten : bGenerateMetaDataFile(sFilePath + ".GSxml", false, string.Empty, false, file)))
                    CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(sFilePath + ".GSxml", sDestinationPath, CoreStaticMembers.oCSHandler.FileSequeceONHD, file.sOriginalFilePath, sFileIDFromServer);
                vReportCompleted(file.sOriginalFilePath, DalvoniaErrorCodes.InvalidResult, file.bIsBlockLevel);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Compressing " + file.sOriginalFilePath + " : " + ex.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                try { File.Delete(sFilePath); } catch (Exception) { }
                vReportCompleted(file.sOriginalFilePath, DalvoniaErrorCodes.ZE_BAK_COPY_ERROR, file.bIsBlockLevel);
                return string.Empty;
            }
            return sFilePath;
        }

        // The .gsxml of a block-level piece (delta or base) the compressor put into the cache itself.
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null)
        {
            try
            {
                int nFlags = (int)FileFlags.FlagsNumbers.Compressed | (bIsEncrypted ? (int)FileFlags.FlagsNumbers.Encrypted : 0) | (bIsColdStorage ? (int)FileFlags.FlagsNumbers.ColdStorage : 0);
                long lUploadSize = new FileInfo(sMetaDataFilePath.Substring(0, sMetaDataFilePath.Length - ".GSxml".Length)).Length;
                if (ExtraFileInfo != null && ExtraFileInfo.bIsBlockLevel)
                {
                    nFlags |= (int)FileFlags.FlagsNumbers.BlockLevel | (ExtraFileInfo.bIsBlockSource ? (int)FileFlags.FlagsNumbers.BlockSource : 0)
                        | (ExtraFileInfo.bIsBlockLevelRSync ? (int)FileFlags.FlagsNumbers.RSyncDelta : 0);
                }
                // a delta goes up from its delta file: the online manager reads a block-level delta from VSSPath
                FilesHashGenerator.vWriteGSXml(sMetaDataFilePath, sSourceFilePath, new FileInfo(sSourceFilePath), string.Empty, nFlags, bIsThumbnail, sSmallThumbnailHash, sLargeThumbnailHash, lUploadSize,
                    ExtraFileInfo != null && ExtraFileInfo.bIsBlockLevel && !ExtraFileInfo.bIsBlockSource ? ExtraFileInfo.SourceFileInfo.FullName : "");
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + ex.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                return false;
            }
        }

        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                bPreserveSourceFileName = xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True";
                nCompressionLevel = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CompressionLevel").InnerText);
                sEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                bIsEncrypted = xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True" && !String.IsNullOrEmpty(sEncryptionPassWord);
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
