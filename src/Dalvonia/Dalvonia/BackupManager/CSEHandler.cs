/*
 * Encrypts a signature XML file into a password-protected zip, writes a GSxml metadata document
 * beside it, and uploads files on a background thread, raising CSEFinializingCompleteEvent once
 * enough uploads are reported. It also keeps an in-memory list of CSEFile records and mirrors each
 * one as a row in a SQLite table inside a per-GUID database file. vCreateNewGUID must run first,
 * because it opens the shared connection that vSaveCSItemtoSigXML and vUpdateFileIDFromServer
 * write through. vGenerateCompleteSigXML closes that connection before zipping, so any later
 * database work needs vCreateNewGUID again. Counters and the list are instance state shared
 * between the calling thread and the upload callbacks.
 */
using System;

using System.Collections.Generic;
using System.IO;
using JalteTra;
using Ionic.Zip;
using Ionic.Zlib;
using System.Xml;
using Dalvonia.CommonTypes;
using BririRo;
using LanreNor;
using System.Data.SQLite;
using System.Threading;
using System.Globalization;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// One instance holds the GUID, passwords, sequence counter, file list and database connection
    /// for a single signature job, so its methods depend on each other's side effects.
    /// </summary>
    public class CSEHandler
    {
        #region consts

        //Delegates Types
        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);
        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);
        /// <summary>
        /// Signature for the event raised when every expected signature upload has been reported
        /// complete.
        /// </summary>
        public delegate void CSEFinializingComplete();
        #endregion consts

        #region events
        public virtual event BackupManagerProgress BackupManagerProgressEvent;
        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;
        /// <summary>
        /// Raised from oUploadOnlineHandler_UploadFilesCompleteEvent once nCompletedSigFilesCount
        /// equals nSigFilesCount.
        /// </summary>
        public virtual event CSEFinializingComplete CSEFinializingCompleteEvent;
        #endregion events
        // members
        #region members
        private string sHDGUID = Guid.NewGuid().ToString();
        /// <summary>
        /// A fresh GUID with dashes removed, giving 32 hex characters per instance; used as the AES
        /// zip password and also written into the GSxml CSEPWD element.
        /// </summary>
        private string sSignutureXMLEncryPWD = Guid.NewGuid().ToString().Replace("-","");
        /// <summary>
        /// Empty until set through FilesEncryptionPWD; vGenerateMetaDataForFile copies its current
        /// value into each CSEFile it builds.
        /// </summary>
        private string sFilesEncryptionPWD = string.Empty;
        /// <summary>
        /// Starts at 1, is advanced by each read of FileSequeceONHD and is set back to 1 by
        /// vResetCSEJob.
        /// </summary>
        private long lFileONHDSequece = 1;
        /// <summary>
        /// Cleared by vCreateNewGUID, appended to by vAddToCSEFilesList and searched by
        /// oGetOnlineInfoForCSEFile; it is not reloaded from the database.
        /// </summary>
        private List<CSEFile> lstCSFiles = new List<CSEFile>();

        /// <summary>
        /// Set by vCreateNewGUID to the SQLite file that backs the signature table.
        /// </summary>
        private string sSignutureDBFilePath = string.Empty;
        /// <summary>
        /// Table name substituted into every SQL statement in this class, including the CREATE
        /// TABLE.
        /// </summary>
        private string sSigDBTableFIleName = "CESFiles";

        // counters
        private int nSigFilesCount = 0;
        /// <summary>
        /// Accumulates the number of files reported by upload completion events and is compared
        /// with nSigFilesCount.
        /// </summary>
        private int nCompletedSigFilesCount = 0;
        #endregion members

        #region Properties
        /// <summary>
        /// Replaced by vCreateNewGUID and set to empty by vResetCSEJob.
        /// </summary>
        public string HDGUID
        {
            get { return sHDGUID; }
            set { sHDGUID = value; }
        }

        public string SignutureXMLEncryPWD
        {
            get { return sSignutureXMLEncryPWD; }
            set { sSignutureXMLEncryPWD = value; }
        }

        public string FilesEncryptionPWD
        {
            get { return sFilesEncryptionPWD; }
            set { sFilesEncryptionPWD = value; }
        }

        /// <summary>
        /// Reading this property has a side effect: it returns the current value and then
        /// increments it, so the first read yields 1, the second 2, and so on.
        /// </summary>
        public long FileSequeceONHD
        {
            get
            {
                return lFileONHDSequece++;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Starts a new job: a new GUID, an empty file list, then a database path built from that
        /// GUID and an opened connection. The order matters because the path is built after the
        /// GUID changes.
        /// </summary>
        public void vCreateNewGUID()
        {
            sHDGUID = Guid.NewGuid().ToString();
            lstCSFiles.Clear();
            // The GUID comes from CoreStaticMembers.oCSHandler, so it matches the one just
            // generated only when that object is this instance. Example: CESSignTemp +
            // "Signature.xml_" + that GUID.
            sSignutureDBFilePath = Settings.GetInstance()._DalvoniaPaths.CESSignTemp + "Signature.xml_" + CoreStaticMembers.oCSHandler.HDGUID;
            // Creates the table as well when the file did not exist before.
            vOpenConnection(sSignutureDBFilePath);
            
        }

        #region Signature Encyrpting

        /// <summary>
        /// Closes the database, zips sXMLFilePath into "&lt;path&gt;_Enc", and on success writes
        /// "&lt;path&gt;_Enc.GSxml" describing it with sSigXMLGUID. The metadata result is not
        /// returned.
        /// </summary>
        public void vGenerateCompleteSigXML(string sXMLFilePath , string sSigXMLGUID)
        {
            // Closing first means this handler no longer holds the database open while the file is
            // read; database writes after this need a new connection from vCreateNewGUID.
            vTerminateSigFileDB();
            // Metadata is written only when the zip step returned true, so a failed zip leaves no
            // GSxml.
            if (bEncryptSigXMLFile(sXMLFilePath))
                bGenerateMetaDataForSignitureXMLFile(sXMLFilePath, sSigXMLGUID);
            
        }

        #region Public Methods
        /// <summary>
        /// Returns immediately; the upload runs on its own thread and completion is signalled
        /// through CSEFinializingCompleteEvent.
        /// </summary>
        public void vUploadSigXMLzToServer(string sSigXMLFilesDir , int nSigXMLFilesCount)
        {
            // set the number of the file that should be uploaded
            nSigFilesCount = nSigXMLFilesCount;
            // The expected count is stored before the thread starts, so the completion handler has
            // a target to compare against. The thread is not joined.
            Thread thUploadSigXMLFilesThread = new Thread(delegate() { vSendSignXMLtoServer(sSigXMLFilesDir); }); 
            thUploadSigXMLFilesThread.Start();
        }
        #endregion Public Methols

        #region Private Mehods
        /// <summary>
        /// Copies the input file into a single zip entry at "&lt;path&gt;_Enc" using AES-256 with
        /// sSignutureXMLEncryPWD and Zip64. Returns true once the copy loop finishes, including for
        /// an empty input file, and false if any step throws. The source file is left in place.
        /// </summary>
        private bool bEncryptSigXMLFile(string sXMLFilePath)
        {
            FileStream fsInFile = null;
            FileStream fsZipFile = null;
            ZipOutputStream zipStream = null;
            try
            {
                int nBufferSize = 1024 * 16;

                // open the needed files
                fsInFile = new FileStream(sXMLFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nBufferSize, FileOptions.SequentialScan);
                // FileMode.Create truncates any earlier "_Enc" file of the same name.
                fsZipFile = new FileStream(sXMLFilePath + "_Enc", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nBufferSize);

                zipStream = new ZipOutputStream(fsZipFile);

                // Set up the zip libary 
                zipStream.EnableZip64 = Zip64Option.Always;
                zipStream.CompressionLevel = CompressionLevel.Default;
                // Encryption and password are set before PutNextEntry so the entry added next is
                // written with them.
                zipStream.Encryption = EncryptionAlgorithm.WinZipAes256;
                zipStream.Password = sSignutureXMLEncryPWD;

                //add this file in the zipped file
                zipStream.PutNextEntry(sXMLFilePath);
                Int32 nLenghtToRead;
                Int64 nTotalProcceedBytes = 0;
                bool bEndOfFile = false;
                // Buffer of 16 KB shared by every read and write in the loop.
                byte[] fileBytes = new byte[nBufferSize];
                nLenghtToRead = 0;
                if (fsInFile != null && fsZipFile != null)
                {
                    while (true)
                    {
                        // Reads up to 16 KB per pass. A 40 KB file reads 16, 16, 8 and then 0
                        // bytes, and the 0 ends the loop.
                        nLenghtToRead = fsInFile.Read(fileBytes, 0, fileBytes.Length);
                        if (nLenghtToRead <= 0)
                            bEndOfFile = true;
                        if (bEndOfFile)
                            break;


                        //write the bytes to the zip file
                        zipStream.Write(fileBytes, 0, nLenghtToRead);
                        // Pushes each chunk through the zip stream as it is written.
                        zipStream.Flush();
                        nTotalProcceedBytes += nLenghtToRead;
                                                  
                        
                    }
                }
                return true;
            }
            catch (Exception oException)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" CSEHandler --- bEncryptSigXMLFile Exeption " + oException.Message, LogActionStatus.Failure, LogActionType.Error);
                return false;
            }
            finally
            {
                // Closing the zip stream before its underlying file lets it finish the archive
                // into fsZipFile. Each close has its own try so that one failure does not skip the
                // others.
                if (zipStream != null)
                    try
                    {
                        zipStream.Close();
                    }
                    catch { }
                if (fsZipFile != null)
                    try
                    {
                        fsZipFile.Close();
                    }
                    catch { }
                if (fsInFile != null)
                    try
                    {
                        fsInFile.Close();
                    }
                    catch { }
            }
        }

        /// <summary>
        /// Builds an OnlineApi/GSXml document for the encrypted file and saves it as
        /// "&lt;path&gt;_Enc.GSxml". vGenerateMetaDataForFile reads the same element names back.
        /// Returns false and logs if anything throws.
        /// </summary>
        private bool bGenerateMetaDataForSignitureXMLFile(string sXMLFilePath , string sSigXMLGUID)
        {
            try 
            {
                FileFlags oFileFlags = new FileFlags();

                XmlDocument xmlDoc = new XmlDocument();

                XmlNode node = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(node);

                XmlElement xmeRoot = xmlDoc.CreateElement("OnlineApi");
                xmlDoc.AppendChild(xmeRoot);
                XmlElement xmeRootInfo = xmlDoc.CreateElement("GSXml");
                xmeRoot.AppendChild(xmeRootInfo);

                XmlElement xmeSourcePath = null;
                xmeSourcePath = xmlDoc.CreateElement("SourcePath");
                // Both SourcePath and CallbackPath point at the "_Enc" zip, not at the plain XML.
                string sEncryptionedFileLocation = sXMLFilePath + "_Enc";
                xmeSourcePath.InnerText = sEncryptionedFileLocation;
                xmeRootInfo.AppendChild(xmeSourcePath);


                XmlElement xmeDestPath = xmlDoc.CreateElement("DestinationPath");
                // Backslashes become slashes and colons are dropped, so "C:\a\b.xml" becomes
                // "C/a/b.xml". vUpdateFileIDFromServer applies the same change to find matching
                // rows.
                xmeDestPath.InnerText = sXMLFilePath.Replace("\\", "/").Replace(":", "");
                xmeRootInfo.AppendChild(xmeDestPath);


                XmlElement xmeIsSystem = xmlDoc.CreateElement("IsSystemFile");
                // Writes "True", which Convert.ToBoolean accepts when vGenerateMetaDataForFile
                // reads it back after ToLower.
                xmeIsSystem.InnerText = true.ToString();
                xmeRootInfo.AppendChild(xmeIsSystem);

            

                XmlElement xmeIsThumb = xmlDoc.CreateElement("IsThumbnail");
                xmeIsThumb.InnerText = false.ToString();
                xmeRootInfo.AppendChild(xmeIsThumb);


                FileInfo oFileInfo = new FileInfo(sXMLFilePath);

                XmlElement xmeCompressedSize = xmlDoc.CreateElement("UploadSize");
                // The size written is the length of the unencrypted source file, because oFileInfo
                // points at sXMLFilePath rather than the "_Enc" file.
                xmeCompressedSize.InnerText = oFileInfo.Length.ToString();
                xmeRootInfo.AppendChild(xmeCompressedSize);


                XmlElement xmeCost = xmlDoc.CreateElement("FileCost");
                xmeCost.InnerText = 0.ToString();
                xmeRootInfo.AppendChild(xmeCost);


                XmlElement xmeUncompressedSize = xmlDoc.CreateElement("UncompressedSize");
                // Written as zero; no CompressedSize element is emitted, so the reader falls back
                // to the size of the file on disk.
                xmeUncompressedSize.InnerText = 0.ToString();
                xmeRootInfo.AppendChild(xmeUncompressedSize);

                XmlNode xmeDisableMerge = xmlDoc.CreateElement("DisableMerge");
                xmeDisableMerge.InnerText = true.ToString();
                xmeRootInfo.AppendChild(xmeDisableMerge);

                XmlElement xmeFileHash = xmlDoc.CreateElement("FileHash");
                // Written empty; the reader maps an empty hash to string.Empty.
                xmeFileHash.InnerText = string.Empty;
                xmeRootInfo.AppendChild(xmeFileHash);

                XmlElement xmeModificationDate = xmlDoc.CreateElement("FileModificationDate");
                // Stored as a Windows FILETIME count in UTC, written as a long.
                xmeModificationDate.InnerText = oFileInfo.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                xmeRootInfo.AppendChild(xmeModificationDate);

                XmlElement xmeFileAttribs = xmlDoc.CreateElement("FileAttributes");
                // The FileAttributes bitmask is stored as its integer value; the reader casts it
                // back to uint.
                xmeFileAttribs.InnerText = Convert.ToInt32(oFileInfo.Attributes).ToString();
                xmeRootInfo.AppendChild(xmeFileAttribs);


                XmlElement xmeCallbackPath = xmlDoc.CreateElement("CallbackPath");
                xmeCallbackPath.InnerText = sEncryptionedFileLocation;
                xmeRootInfo.AppendChild(xmeCallbackPath);

                XmlElement xmeCSEPWD = xmlDoc.CreateElement("CSEPWD");
                // Carries the zip password so that whoever consumes this document can open the
                // "_Enc" archive; the reader stores it in CSEEncPWD.
                xmeCSEPWD.InnerText = sSignutureXMLEncryPWD;
                xmeRootInfo.AppendChild(xmeCSEPWD);


                XmlElement xmeCSEGUID = xmlDoc.CreateElement("CSEGUID");
                xmeCSEGUID.InnerText = sSigXMLGUID; 
                xmeRootInfo.AppendChild(xmeCSEGUID);



                XmlElement xmeFlags = xmlDoc.CreateElement("Flags");
                // Flags come from a default FileFlags instance created at the start of this
                // method.
                xmeFlags.InnerText = oFileFlags.Flags.ToString();
                xmeRootInfo.AppendChild(xmeFlags);

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("Flags for file: {0} = {1}", sEncryptionedFileLocation, xmeFlags.InnerText));

                Settings.SaveXml(xmlDoc, sXMLFilePath + "_Enc.GSxml");

                return true;
            }
            catch (Exception oException)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + sXMLFilePath + oException.Message, LogActionStatus.Failure, LogActionType.Error);
                return false;
            }
        }

        #endregion Private Mehods
        #endregion Signature Encyrpting

        #region Uploading

        /// <summary>
        /// Runs on the upload thread started by vUploadSigXMLzToServer.
        /// </summary>
        private void vSendSignXMLtoServer(string sGUIDPath)
        {
            //set the thread culture as there is a bug for converting the doubles and dates
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            OnlineHandlerBase oUploadOnlineHandler = new Upload(false, true, sGUIDPath);
            // All three handlers are attached before the request is sent, so no event raised
            // during the request is missed.
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
            
        }

        /// <summary>
        /// Counts reported files across possibly several events. With nSigFilesCount 3, a report of
        /// 2 files and then 1 raises the event on the second call. Because the test is equality, a
        /// total that skips past the target does not raise it.
        /// </summary>
        void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            foreach (UploadedFileInfo oUploadedFile in filesName)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Upload Sig.xml file completed for the file : " + oUploadedFile.sFileName, LogActionStatus.Failure, LogActionType.Information);
            }


            nCompletedSigFilesCount += filesName.Length;
            // All uploaded completed --- inform the backup manager 
            if (nCompletedSigFilesCount == nSigFilesCount)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Sending  CSEFinializingCompleteEvent to Backup Manager " , LogActionStatus.Failure, LogActionType.Information);
                // Reset before raising so that the next upload batch counts from zero.
                nCompletedSigFilesCount = 0;
                CSEFinializingCompleteEvent();
                return;
            }
        }
        void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {

        }

        void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {

        }
        #endregion Uploading

        #region DataBase Mehtods

        /// <summary>
        /// Keeps the list and the database in step, in that order. The table has no unique column,
        /// so "insert or replace" inserts a new row for each call, and duplicates appear in both
        /// places.
        /// </summary>
        public void vAddToCSEFilesList(CSEFile oCSEFile)
        {
            lstCSFiles.Add(oCSEFile);
            vSaveCSItemtoSigXML(oCSEFile);
                    
        }

        /// <summary>
        /// Clears only the GUID and the sequence counter; the list, passwords and connection keep
        /// their state.
        /// </summary>
        public void vResetCSEJob()
        {
            sHDGUID = string.Empty;
            lFileONHDSequece = 1;
        }

        public CSEFile oGetOnlineInfoForCSEFile(string sFilePath)
        {
            try
            {
                // Comparison ignores case through ToLower and returns the first match or null. A
                // null sFilePath throws inside the lambda, which is caught and also yields null.
                return  lstCSFiles.Find(file => file.sOriginalFilePath.ToLower() == sFilePath.ToLower());
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" CSEHandler --- oGetOnlineInfoForCSEFile Exeption while searching for online File " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
                return null;
            }
            
            
        }

        /// <summary>
        /// Adds one CSEFile, built either from the GSxml at sMetaDataFilePath or from
        /// oParamOnlineFile when it is given. When both the file is missing and no object is
        /// passed, it returns without doing anything. Any parse failure is logged and nothing is
        /// added.
        /// </summary>
        public void vGenerateMetaDataForFile(string sMetaDataFilePath, string sEncyptedFileHash, long lFileSequeceNo, string sOriginalFilePath, string sFileIDFromServer, OnlineFile oParamOnlineFile = null)
        {
            if (!File.Exists(sMetaDataFilePath) && oParamOnlineFile == null)
                return;
            try
            {
                BririRo.OnlineFile oOnlineFile = new BririRo.OnlineFile();
                
                if (oParamOnlineFile == null)
                {
                    // read the GSXml file file and convert it to OnlineFile 
                    XmlDocument xmlFileInfo = new XmlDocument();
                    xmlFileInfo.Load(sMetaDataFilePath);

                    // Removes the extension, so "x_Enc.GSxml" gives "x_Enc", the zip written by
                    // bEncryptSigXMLFile for the same source.
                    oOnlineFile.FileName = sMetaDataFilePath.Substring(0, sMetaDataFilePath.Length - Path.GetExtension(sMetaDataFilePath).Length);
                    XmlNode xmlDestinationPath = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/DestinationPath");
                    // DestinationPath has no null fallback: if it is absent, the resulting
                    // exception is caught and no record is added.
                    string sDestinationPath = xmlDestinationPath.InnerText.Trim().Replace(":", string.Empty);
                    oOnlineFile.FileDestination = sDestinationPath;

                    XmlNode xmlFileSize = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                    // When UploadSize is absent, the size is taken from the file named by
                    // FileName.
                    oOnlineFile.FileSize = xmlFileSize == null ? new FileInfo(oOnlineFile.FileName).Length : Convert.ToInt64(xmlFileSize.InnerText.Trim().ToLower());

                    XmlNode xmlUnCompSize = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                    oOnlineFile.FileUnCompressedSize = xmlUnCompSize == null ? 0 : Convert.ToInt64(xmlUnCompSize.InnerText.Trim().ToLower());

                    XmlNode xmlCompSize = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                    // bGenerateMetaDataForSignitureXMLFile writes no CompressedSize, so for its
                    // documents this is always the length of the "_Enc" file.
                    oOnlineFile.FileCompressedSize = xmlCompSize == null ? new FileInfo(oOnlineFile.FileName).Length : Convert.ToInt64(xmlCompSize.InnerText.Trim().ToLower());

                    XmlNode xmlFileCost = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/FileCost");
                    oOnlineFile.FileCost = xmlFileCost == null ? 0 : Convert.ToInt64(xmlFileCost.InnerText.Trim().ToLower());

                    XmlNode xmlIsSystem = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/IsSystemFile");
                    // Lower-casing first gives "true" or "false", which Convert.ToBoolean parses.
                    oOnlineFile.IsSystemFile = xmlIsSystem == null ? false : Convert.ToBoolean(xmlIsSystem.InnerText.Trim().ToLower());

                    XmlNode xmlFileHash = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/FileHash");
                    oOnlineFile.FileHash = xmlFileHash == null ? string.Empty : string.IsNullOrEmpty(xmlFileHash.InnerText) ? string.Empty : xmlFileHash.InnerText.Trim();

                    XmlNode xmlFileAttribs = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/FileAttributes");
                    // Parsed as Int32 and then cast, so a value above Int32.MaxValue in the XML
                    // throws and is caught.
                    oOnlineFile.FilesAttributes = (uint)(xmlFileAttribs == null ? 0 : Convert.ToInt32(xmlFileAttribs.InnerText.Trim()));

                    XmlNode xmlFileFlags = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/Flags");
                    oOnlineFile.FileFlags = (uint)(xmlFileFlags == null ? 0 : Convert.ToInt32(xmlFileFlags.InnerText.Trim()));

                    oOnlineFile.FileOffset = 0;
                    // Every record read from a GSxml starts as pending upload at offset 0.
                    oOnlineFile.FileStatus = OnlineFileStatus.OnlineFilePendingUpload; // pending for server callback
                    oOnlineFile.OnlineAction = OnlineAction.UploadFiles;

                    XmlNode xmlModificaionTime = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/FileModificationDate");
                    oOnlineFile.FileModifcationDate = xmlModificaionTime == null ? 0 : Convert.ToInt64(xmlModificaionTime.InnerText.Trim().ToLower());

                    XmlNode xmlIsThumb = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/IsThumbnail");
                    oOnlineFile.IsThumbnailFile = xmlIsThumb == null ? false : Convert.ToBoolean(xmlIsThumb.InnerText.Trim());

                    XmlNode xmlBigThumbHash = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/SmallThumbHash");
                    oOnlineFile.SmallThumbHash = xmlBigThumbHash == null ? string.Empty : xmlBigThumbHash.InnerText.Trim();

                    XmlNode xmlSmallThumbHash = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/LargeThumbHash");
                    oOnlineFile.LargeThumbHash = xmlSmallThumbHash == null ? string.Empty : xmlSmallThumbHash.InnerText.Trim();

                    XmlNode xmlExifXML = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/ExifData");
                    // OuterXml keeps the ExifData element itself, not only its content.
                    oOnlineFile.ExifInfostringsAsXML = xmlExifXML == null ? string.Empty : xmlExifXML.OuterXml.Trim();

                    XmlNode xmlCSEGUID = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/CSEGUID");
                    oOnlineFile.CSEGGUID = xmlCSEGUID == null ? string.Empty : xmlCSEGUID.InnerText.Trim();

                    XmlNode xmlCSEPWD = xmlFileInfo.SelectSingleNode("OnlineApi/GSXml/CSEPWD");
                    oOnlineFile.CSEEncPWD = xmlCSEPWD == null ? string.Empty : xmlCSEPWD.InnerText.Trim();
                }

                // create the CSEFile
                CSEFile oCSEToAdd = new CSEFile();
                // A supplied OnlineFile is used as-is; the freshly created oOnlineFile is then
                // discarded unfilled.
                oCSEToAdd.OnlineFile = oParamOnlineFile == null ? oOnlineFile : oParamOnlineFile;
                oCSEToAdd.sOriginalFilePath = sOriginalFilePath;
                oCSEToAdd.sCSEHash = sEncyptedFileHash;
                // Takes the value of FilesEncryptionPWD at the time of the call; changing it later
                // does not update records already added.
                oCSEToAdd.sFileEncryptionPWD = sFilesEncryptionPWD;
                oCSEToAdd.lFileSequeceNumber = lFileSequeceNo;
                oCSEToAdd.sFileIDFromServer = sFileIDFromServer;

                // Routed through CoreStaticMembers.oCSHandler, so the record goes to that
                // instance's list and database rather than necessarily to this one.
                Dalvonia.CommonTypes.CoreStaticMembers.oCSHandler.vAddToCSEFilesList(oCSEToAdd);

            }
            catch (Exception oException)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while Reading GSXMl for file: " + sMetaDataFilePath + oException.Message, LogActionStatus.Failure, LogActionType.Error);

            }
        }
        #endregion DataBase Mehtods

        #region Update File ids

        /// <summary>
        /// Writes one CSEFile as a table row through m_dbConn, which vCreateNewGUID must have
        /// opened. Parameters are bound by name, so the order of the AddWithValue calls does not
        /// matter.
        /// </summary>
        private void vSaveCSItemtoSigXML(CSEFile oCSEFile)
        {
            try
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Saving file to Sig .xml , File Path  : " + sSignutureDBFilePath , LogActionStatus.Failure, LogActionType.Error);


                try
                {
                    // The VALUES order must match the column order declared in vCreateSigTable,
                    // since no column list is given.
                    string sInsertIfNotExistCmd = string.Format("insert or replace into {0} values(@FileHash,@lFileSequeceNumber,@sCSEHash,@sFileEncryptionPWD ,@FileFlags, @FileModifcationDate,@FileUnCompressedSize , @FileCompressedSize , @FileDestination ,@FileIDFromServer)", sSigDBTableFIleName);

                    SQLiteCommand _sqliteCommand = new SQLiteCommand(sInsertIfNotExistCmd, m_dbConn);
                    _sqliteCommand.Parameters.AddWithValue("@FileFlags", oCSEFile.OnlineFile.FileFlags);
                    _sqliteCommand.Parameters.AddWithValue("@FileDestination", oCSEFile.OnlineFile.FileDestination);
                    _sqliteCommand.Parameters.AddWithValue("@FileUnCompressedSize", oCSEFile.OnlineFile.FileUnCompressedSize);
                    _sqliteCommand.Parameters.AddWithValue("@FileCompressedSize", oCSEFile.OnlineFile.FileCompressedSize);
                    _sqliteCommand.Parameters.AddWithValue("@FileModifcationDate", oCSEFile.OnlineFile.FileModifcationDate);
                    _sqliteCommand.Parameters.AddWithValue("@sCSEHash", oCSEFile.sCSEHash);
                    _sqliteCommand.Parameters.AddWithValue("@lFileSequeceNumber", oCSEFile.lFileSequeceNumber);
                    _sqliteCommand.Parameters.AddWithValue("@sFileEncryptionPWD", oCSEFile.sFileEncryptionPWD);
                    _sqliteCommand.Parameters.AddWithValue("@FileHash", oCSEFile.OnlineFile.FileHash);
                    _sqliteCommand.Parameters.AddWithValue("@FileIDFromServer", oCSEFile.sFileIDFromServer);
                    _sqliteCommand.ExecuteNonQuery();
                }
                catch (System.Data.SQLite.SQLiteException SQLiteDBException)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + SQLiteDBException.Message, LogActionStatus.Failure, LogActionType.Error);
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while saving Signature file: Ex.Message : " + ex.Message, LogActionStatus.Failure, LogActionType.Error);
            }
        }
        
        /// <summary>
        /// Sets FileIDFromServer on every row whose FileDestination equals the converted path; if
        /// no row matches, nothing changes and no error is logged.
        /// </summary>
        public void vUpdateFileIDFromServer(string sFileIDFromServer, string sOrigianlFilePath)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" BEGIN Updating FileID for the file : " + sOrigianlFilePath, LogActionStatus.Failure, LogActionType.Information);

            // Uses the same conversion as the DestinationPath element, so "D:\docs\a.txt" becomes
            // "D/docs/a.txt" and matches rows stored from GSxml data.
            string sFileDestination = sOrigianlFilePath.Replace("\\", "/").Replace(":", "");

            try
            {
                
                try
                {
                    string sUpdateFileID = string.Format("UPDATE {0} SET FileIDFromServer = @FileIDFromServer  where FileDestination = @FileDestination", sSigDBTableFIleName);

                    SQLiteCommand oUpdateFileIDFromServer = new SQLiteCommand(sUpdateFileID, m_dbConn);
                    oUpdateFileIDFromServer.Parameters.AddWithValue("@FileIDFromServer", sFileIDFromServer);
                    oUpdateFileIDFromServer.Parameters.AddWithValue("@FileDestination", sFileDestination);
                    oUpdateFileIDFromServer.ExecuteNonQuery();
                }
                catch (System.Data.SQLite.SQLiteException SQLiteDBException)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("CESHandler  --- vUpdateFileIDFromServer Exception ::: " + SQLiteDBException.Message, LogActionStatus.Failure, LogActionType.Error);
                }
            }
            finally
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" END Updating FileID for the file : " + sOrigianlFilePath, LogActionStatus.Failure, LogActionType.Information);
            }
        }

        #region DB Methods
        /// <summary>
        /// Shared by every database method; opened in vOpenConnection and closed in
        /// vTerminateSigFileDB.
        /// </summary>
        SQLiteConnection m_dbConn;

        /// <summary>
        /// Existence is checked before Open because opening a SQLite connection creates a missing
        /// file; the table is created only when the file is new.
        /// </summary>
        private void vOpenConnection(string sDBFileName)
        {
            bool IsDBFound = false;
            SQLiteConnectionStringBuilder sqliteConnectionStringBuilder = new SQLiteConnectionStringBuilder();
            sqliteConnectionStringBuilder.Add("Data Source", sDBFileName);

            if (File.Exists(sDBFileName))
            {
                IsDBFound = true;
            }
            try
            {
                m_dbConn = new SQLiteConnection(sqliteConnectionStringBuilder.ConnectionString);
                m_dbConn.Open();
                if (!IsDBFound)
                {
                   // execute the create tables querys
                    vCreateSigTable(sSigDBTableFIleName);
                }
            }
            catch (System.Data.SQLite.SQLiteException SQLiteDBException)
            {
                // On failure, m_dbConn may be left unopened, and later commands through it will
                // fail in their own handlers.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("CESHandler --- vOpenConnection Exception ::: " + SQLiteDBException.Message, LogActionStatus.Failure, LogActionType.Error);
            }
        }

        /// <summary>
        /// After this, the connection stays closed until vCreateNewGUID opens a new one.
        /// </summary>
        public void vTerminateSigFileDB()
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("CESHandler --- Terminating vTerminateSigFileDB", LogActionStatus.Failure, LogActionType.Error);
            try
            {
                m_dbConn.Close();
            }
            catch (System.Data.SQLite.SQLiteException SQLiteDBException)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("CESHandler --- Terminating vTerminateSigFileDB Exception ::: " + SQLiteDBException.Message, LogActionStatus.Failure, LogActionType.Error);
            }
        }
        /// <summary>
        /// The IF NOT EXISTS clause makes a repeat call harmless. Returns false and logs on a
        /// SQLite error; vOpenConnection ignores the result.
        /// </summary>
        private bool vCreateSigTable(string sTableName)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("CESHandler --- CreateSigTable", LogActionStatus.Failure, LogActionType.Information);
            try
            {
                SQLiteCommand cmd = new
                SQLiteCommand(m_dbConn);
                // The column order here is the order vSaveCSItemtoSigXML's VALUES list relies on.
                string cmdString = string.Format("CREATE TABLE IF NOT EXISTS {0} ( FileHash TEXT ,lFileSequeceNumber INTEGER , sCSEHash TEXT , sFileEncryptionPWD TEXT ,FileFlags INTEGER , FileModifcationDate TEXT, FileUnCompressedSize INTEGER , FileCompressedSize INTEGER , FileDestination TEXT ,FileIDFromServer TEXT )", sTableName);
                cmd.CommandText = cmdString;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (System.Data.SQLite.SQLiteException SQLiteDBException)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("CESHandler --- CreateSigTable excpetion Msg ::: " + SQLiteDBException.Message, LogActionStatus.Failure, LogActionType.Information);
                return false;
            }
        }
        #endregion DB Methods
        #endregion Update File ids 

        #endregion Public Methods
    }

    /// <summary>
    /// One file entry kept in CSEHandler's list and mirrored into its table; the sequence number
    /// defaults to 1.
    /// </summary>
    [Serializable]
    public  class CSEFile 
    {
        /// <summary>
        /// Either parsed from a GSxml document or passed into vGenerateMetaDataForFile by the
        /// caller.
        /// </summary>
        public OnlineFile OnlineFile;
        public long lFileSequeceNumber = 1;
        public string sOriginalFilePath = string.Empty;
        public string sCSEHash = string.Empty;
        public string sFileEncryptionPWD = string.Empty;
        public string sFileIDFromServer = string.Empty;

     }
}
