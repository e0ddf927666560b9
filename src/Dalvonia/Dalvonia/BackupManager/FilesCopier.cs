/*
 * Copies one source file into a configured destination folder in buffer-sized chunks, reports
 * progress as it goes, and can write a companion .gsxml metadata file next to the copy.
 * bSetSettings must run first, because it supplies the buffer size, destination folder and naming
 * rule that vProcessFile uses. vProcessFile stores the source FileInfo in a field, which
 * bGenerateMetaDataFile and vAbortFile then read. vPause and vAbortFile set a shared pause flag
 * that the copy loop checks before each chunk; when it is set, the loop removes the partial copy.
 * Copy failures are logged and reported through FileProcessingCompletedEvent instead of being
 * thrown to the caller.
 */
using System.Collections.Generic;

using System.IO;
using System.Windows;
using System;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using io = System.IO;
using System.Threading;
using System.Security.Cryptography;

namespace Dalvonia.BackupManager
{
    class FilesCopier : IBackupPlugin
    {
        /// <summary>
        /// Used both as the FileStream buffer size and as the size of each read chunk. It stays
        /// zero until bSetSettings assigns it.
        /// </summary>
        private int nCopyBufferSize;
        private string sDestinationFolderPath;
        private bool bPreserveSourceFileName;
        /// <summary>
        /// Holds the file from the latest vProcessFile call. Metadata generation and vAbortFile
        /// describe or match this file.
        /// </summary>
        private FileInfo fsiSourceFile;
        /// <summary>
        /// Set by vPause and vAbortFile and cleared by vResume. A set flag makes the running copy
        /// stop and delete its output at the next chunk boundary.
        /// </summary>
        private bool bOperationPaused = false;

        string IBackupPlugin.SmallThumbnailHash
        {
            get 
            {
                // The backing field starts as string.Empty, so reading the hash throws until a
                // value has been assigned through the setter.
                if (sSmallThumbnailHash == "")
                    throw new InvalidOperationException("ThumbnailHash is not ready");

                return sSmallThumbnailHash; 
            }
            set 
            { sSmallThumbnailHash = value; }
        }
        string IBackupPlugin.LargeThumbnailHash
        {
            get
            {
                if (sLargeThumbnailHash == "")
                    throw new InvalidOperationException("ThumbnailHash is not ready");

                return sLargeThumbnailHash;
            }
            set
            { sLargeThumbnailHash = value; }
        }
        private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicFilesExtensionsTypes;
        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set { this._DicFilesExtensionsTypes=value; }
        }
        /// <summary>
        /// Returns the destination path once the copy has run. It returns string.Empty when either
        /// stream cannot be opened or when the copy is paused or aborted. Errors raised during the
        /// copy are reported by event, but the method still falls through and returns the path.
        /// </summary>
        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal=null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // The cast throws InvalidCastException if fsiFile is a directory, and it runs outside
            // any try block.
            fsiSourceFile = (FileInfo)fsiFile;
            // With preservation on, "report.pdf" keeps its name. With it off and sDestination
            // "abc123", the copy is named "abc123.pdf" inside the configured folder.
            string sFilePath = Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiFile.Name : sDestination + fsiFile.Extension);
            
            FileStream fsSourceFile = null;
            FileStream fsDestinationFile = null;
            try
            {
                // SequentialScan tells the OS that reads go forward only. FileShare.Read still
                // lets other readers open the source during the copy.
                fsSourceFile = new FileStream(fsiFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, nCopyBufferSize, FileOptions.SequentialScan);
                // FileMode.Create overwrites any existing file at the destination path.
                fsDestinationFile = new FileStream(sFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, nCopyBufferSize);
            }
            catch (FileNotFoundException FNFException)
            {
                // Parsing the numeric string gives back the same ZE_BAK_COPY_ERROR value.
                FileProcessingCompletedEvent(fsiFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_COPY_ERROR).ToString()), false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + FNFException.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                // If the destination open fails, the source stream is already open, so it must be
                // closed here.
                if (fsDestinationFile != null)
                    fsDestinationFile.Close();

                if (fsSourceFile != null)
                    fsSourceFile.Close();
                // An open failure counts as an error, not an abort. The out parameter must still
                // be assigned on every return path.
                bAborted = false;
                return string.Empty;

            }
            catch (UnauthorizedAccessException UAException)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_COPY_ERROR).ToString()), false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + UAException.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                if (fsDestinationFile != null)
                    fsDestinationFile.Close();

                if (fsSourceFile != null)
                    fsSourceFile.Close();
                bAborted = false;
                return string.Empty;

            }
            catch (IOException ioexc)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_COPY_ERROR).ToString()), false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioexc.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                if (fsDestinationFile != null)
                    fsDestinationFile.Close();
                if (fsSourceFile != null)
                    fsSourceFile.Close();
                bAborted = false;
                return string.Empty;

            }

            // Uses a long so the byte count stays correct for files larger than 2 GB.
            long lNumberOfBytesRead = 0;
            byte[] data = new byte[nCopyBufferSize];
            int numBytesRead = 0;
            try
            {
                if (fsSourceFile != null && fsDestinationFile != null)
                {
                    while (true)
                    {
                        // Unless Turbo mode is on, each chunk adds a 75 ms sleep. For example, a
                        // 100 MB file with a 1 MB buffer gains about 100 × 75 ms = 7.5 s.
                        ThMonitor();
                        if (bOperationPaused)
                        {
                            bAborted = true;
                            // The streams are closed before the delete so that the open
                            // destination handle does not block File.Delete. The early return
                            // still passes through the finally block.
                            fsDestinationFile.Close();
                            fsSourceFile.Close();
                            File.Delete(sFilePath);
                            return string.Empty;
                        }
                        numBytesRead = fsSourceFile.Read(data, 0, data.Length);
                        // Read returns 0 at end of file. A zero-length source therefore exits on
                        // the first pass, before the percentage division runs.
                        if (numBytesRead <= 0)
                            break;

                        fsDestinationFile.Write(data, 0, numBytesRead);
                        lNumberOfBytesRead += numBytesRead;
                        // The percentage is bytes copied over the source length times 100. For
                        // example, 250 of 1000 bytes gives 25.
                        ReportedProgressEvent(fsiFile.FullName,(double) (lNumberOfBytesRead / (double)fsiSourceFile.Length * 100),100);
                    }
                }
                // The streams are closed before the metadata step. The finally block closes them
                // again, and closing a FileStream twice is harmless.
                if (fsDestinationFile != null)
                    fsDestinationFile.Close();
                if (fsSourceFile != null)
                    fsSourceFile.Close();
                // The success event is raised only when metadata generation is requested and
                // succeeds. With bGenerateMetaData false, this method raises no completion event
                // on success.
                if (bGenerateMetaData)
                {
                        bool isColdstorage = false;
                        if (CSVal != null)
                        {
                           isColdstorage = CSVal.IsColdStorageFile(fsiFile.FullName);
                           isColdstorage=Settings.ValidateColdStorageitem(isColdstorage);
                        }

                        // The metadata file sits beside the copy, for example "abc123.pdf.gsxml".
                        if (bGenerateMetaDataFile(sFilePath + ".gsxml",false,string.Empty, isColdstorage))
                        FileProcessingCompletedEvent(fsiFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_NO_ERROR).ToString()), false);
                }
                bAborted = false;
            }
            
            catch (IOException ioexc)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_COPY_ERROR).ToString()), false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioexc.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                bAborted = false;

            }
            
            catch (Exception excepotion)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_EXP_BACKUP_FILESIZE_ERROR).ToString()), false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + excepotion.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                bAborted = false;

            }
            finally
            {
                // Runs on every path, including the early abort return, so both handles are
                // released.
                if (fsDestinationFile != null)
                    fsDestinationFile.Close();
                if (fsSourceFile != null)
                    fsSourceFile.Close();
                fsDestinationFile = null;
                fsSourceFile = null;
            }
            return sFilePath;
        }
        /// <summary>
        /// Describes fsiSourceFile, which the latest vProcessFile call set, and not the file at
        /// sMetaDataFilePath. It returns false and raises an error event if building or saving the
        /// XML throws.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath,bool bIsThumbnail,string sThumbnailExtension,bool bIsColdStorage, CompressorFileInfo ExtraFileINfo=null)
        {
            
            try
            {
                XmlDocument oxdocGsxml = new XmlDocument();
                XmlNode oXmlPI = oxdocGsxml.CreateXmlDeclaration("1.0", "utf-8", null);
                oxdocGsxml.AppendChild(oXmlPI);
                XmlElement oXmlElmRoot = oxdocGsxml.CreateElement("OnlineApi");
                oxdocGsxml.AppendChild(oXmlElmRoot); //create elemnt in document then set the value

                XmlElement oxdocGsxmlinfo = oxdocGsxml.CreateElement("GSXml");
                oXmlElmRoot.AppendChild(oxdocGsxmlinfo);//append to root element

                XmlElement oXmlElmsource = null;

                oXmlElmsource = oxdocGsxml.CreateElement("SourcePath");
                oXmlElmsource.InnerText = fsiSourceFile.FullName;
                oxdocGsxmlinfo.AppendChild(oXmlElmsource);

                XmlElement oXmlDestination = oxdocGsxml.CreateElement("DestinationPath");

                // Turns the source path into a relative form by replacing backslashes and removing
                // colons. For example, C:\Data\a.txt becomes "0/C/Data/a.txt".
                oXmlDestination.InnerText = "0/"+fsiSourceFile.FullName.Replace(@"\", "/").Replace(":", "");
                oxdocGsxmlinfo.AppendChild(oXmlDestination);

                XmlElement oXmlSystemFile = oxdocGsxml.CreateElement("IsSystemFile");
                oXmlSystemFile.InnerText = "False";
                oxdocGsxmlinfo.AppendChild(oXmlSystemFile);

                XmlElement oXmlThumbnail = oxdocGsxml.CreateElement("IsThumbnail");
                oXmlThumbnail.InnerText = "False";
                oxdocGsxmlinfo.AppendChild(oXmlThumbnail);

                XmlElement oXmlUploadSize = oxdocGsxml.CreateElement("UploadSize");
                // UploadSize and FileCost both hold the source length in bytes.
                oXmlUploadSize.InnerText = fsiSourceFile.Length.ToString();
                oxdocGsxmlinfo.AppendChild(oXmlUploadSize);

                XmlElement oXmlFileCost = oxdocGsxml.CreateElement("FileCost");
                oXmlFileCost.InnerText = fsiSourceFile.Length.ToString();
                oxdocGsxmlinfo.AppendChild(oXmlFileCost);

                XmlElement oXmlFileHash = oxdocGsxml.CreateElement("FileHash");
                oXmlFileHash.InnerText = string.Empty;
                oxdocGsxmlinfo.AppendChild(oXmlFileHash);

                XmlElement oXmlFileModifyDate = oxdocGsxml.CreateElement("FileModificationDate");

                // Stored as a Windows file time, a count of 100-nanosecond intervals in UTC,
                // written as a decimal string.
                oXmlFileModifyDate.InnerText = fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                oxdocGsxmlinfo.AppendChild(oXmlFileModifyDate);
                
                XmlElement oXmlFlagsValue = oxdocGsxml.CreateElement("Flags");

                // Cold-storage files get the ColdStorage flag's numeric value. All other files get
                // "0".
                oXmlFlagsValue.InnerText = bIsColdStorage ? ((int)FileFlags.FlagsNumbers.ColdStorage).ToString() : "0";
                oxdocGsxmlinfo.AppendChild(oXmlFlagsValue);

                XmlElement oXmlCallbackPath = oxdocGsxml.CreateElement("CallbackPath");

                oXmlCallbackPath.InnerText = fsiSourceFile.FullName;
                oxdocGsxmlinfo.AppendChild(oXmlCallbackPath);

                Settings.SaveXml(oxdocGsxml, sMetaDataFilePath);
                return true;


            }
            catch (System.Exception ex)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, (DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_EXP_BACKUP_FILESIZE_ERROR).ToString()), false);
                CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + ex.Message, JalteTra.LogActionStatus.Booking, JalteTra.LogActionType.ReportBugOrThrowException);
                return false;
            }
        }
        /// <summary>
        /// Reads three nodes under Root/Settings. A missing node or a non-numeric buffer size
        /// throws, which raises the plugin error event and returns false. Fields assigned before
        /// the failing node keep their new values.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                // The comparison is exact and case-sensitive. Only the text "True" turns
                // preservation on, and anything else, such as "true", leaves it off.
                bPreserveSourceFileName = (xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True" ? true : false);
                return true;
            }
            catch (Exception excepotion)
            {
                BakupPluginErrorOcurredEvent((DalvoniaErrorCodes)Enum.Parse(typeof(DalvoniaErrorCodes), ((int)DalvoniaErrorCodes.ZE_BAK_PLUGIN_ERROR).ToString()), excepotion.Message);
                return false;
            }
        }
        public void vPause()
        {
            // Takes effect at the next chunk. The copy loop treats it as an abort: the partial
            // file is deleted and bAborted is set, so a later vResume does not continue that copy.
            bOperationPaused = true;
        }
        public void vResume()
        {
            bOperationPaused = false;
        }

        public void ThMonitor()
        {
            // Turbo mode skips the throttle. Every other CPU mode sleeps on each call.
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode) return;
            Thread.Sleep(75);
        }
        /// <summary>
        /// Compares paths after ToLower, so "C:\A.TXT" matches "c:\a.txt". It reads fsiSourceFile,
        /// so vProcessFile must have run at least once before this is called.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
            {
                bOperationPaused = true;
            }
        }
        
        #region Events
        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion

        private string sSmallThumbnailHash = string.Empty;
        private string sLargeThumbnailHash = string.Empty;
        /// <summary>
        /// Hashes the whole file with SHA-256 and builds lowercase hex. Each byte is padded to two
        /// digits, so 0x0A gives "a", which is padded to "0a", and the result is 64 characters
        /// long.
        /// </summary>
        private string sGenerateHash(string sFilePath)
        {
            string sHash = string.Empty;
            string sCurByte = string.Empty;
            SHA256 sha256 = SHA256Managed.Create();
            byte[] hashArray = sha256.ComputeHash(new FileStream(sFilePath, FileMode.Open, FileAccess.Read));
            foreach (byte value in hashArray)
            {
                sCurByte = value.ToString("X").ToLower();
                sHash += (sCurByte.Length == 1 ? "0" : "") + sCurByte;
            }
            return sHash;
        }

    }

}
