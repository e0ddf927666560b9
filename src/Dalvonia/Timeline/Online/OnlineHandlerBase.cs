using System;
using System.Collections.Generic;
using LanreNor;
using JalteTra;

namespace Timeline.Online
{
    // The base of the storage plugins (XspHandler): the file record, the callbacks and the operations the online manager calls.
    public abstract class OnlineHandlerBase
    {
        public static Logger oLogger;

        public struct GSFile
        {
            public string fileSource, fileDestination, fileHash, smallThumbHash, largeThumbHash, exifDataAsXML, machineKey, sCSEEncPWD, sCSEGGUID, sCallBackPath, sBackupFileSource;
            public long fileSize, offset, fileCost, fileCompressedSize, fileUnCompressedSize, lModificationDate;
            public bool isSystemFile, IsThumbnail, isDalvoniaDataArchive;
            public uint nFileFlags, nFilesAttributes;
            public int errorCode;

            public GSFile(string fileSource, string fileDestination, long fileSize, byte[] data, bool isSystemFile, long offset, int errorCode,
                string fileHash, long fileCost, long fileUnCompressedSize, long fileCompressedSize, long lModificationDate, bool isThumbnail,
                uint nFileFlags, string smallThumbHash, string exifDataAsXML, uint nFilesAttributes, string largeThumbHash,
                string machineKey, string sCSEEncPWD, string sCSEGGUID)
            {
                this = new GSFile();
                this.fileSource = fileSource; this.fileDestination = fileDestination; this.fileSize = fileSize;
                this.isSystemFile = isSystemFile; this.offset = offset; this.errorCode = errorCode; this.fileHash = fileHash;
                this.fileCost = fileCost; this.fileUnCompressedSize = fileUnCompressedSize; this.fileCompressedSize = fileCompressedSize;
                this.lModificationDate = lModificationDate; this.IsThumbnail = isThumbnail; this.nFileFlags = nFileFlags;
                this.smallThumbHash = smallThumbHash; this.exifDataAsXML = exifDataAsXML; this.nFilesAttributes = nFilesAttributes;
                this.largeThumbHash = largeThumbHash; this.machineKey = machineKey; this.sCSEEncPWD = sCSEEncPWD; this.sCSEGGUID = sCSEGGUID;
            }
        }

        public struct MachineStatusInfo
        {
            public bool IsMachinePaused, IsMachineUpdate, IspolicyUpdate;
        }

        public delegate void FileProgressDelegate(string fileName, long transferred, long totalSize, int count, long transferredBuffer, bool isVerify);
        public delegate void ProgressCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode);
        public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode, long fileId);
        public delegate void MultiFilesCompleteDelegate(string[] filesName, bool[] isSucceeded, DalvoniaErrorCodes[] errorCodes, int[] filesSize);
        public delegate void FilesOperationsCompleteDelegate(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames);
        public delegate void ListFilesCompleteDelegate(List<GSFile> files);
        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);
        public delegate void DownloadAbortedDelegate(string fileName);
        public delegate void userInfoCompleteDelegate(string userInfoXML);
        public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCodes, string[] filesIDs);
        public delegate void ThrottleDelegate();
        public delegate void MachineStatusInfoDelegate(MachineStatusInfo oMachineInfo);
        public delegate void UserFlagsDelegate(int flags);
        public delegate void DeletedFilesFromWebDelegate(string sFilesAsXMLString);
        public delegate void DeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);

        public virtual event FileProgressDelegate DownloadProgress;
        public virtual event MultiFilesCompleteDelegate DownloadMultiFilesComplete;
        public virtual event ProgressCompleteDelegate DownloadComplete;
        public virtual event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public virtual event FileProgressDelegate UploadProgress;
        public virtual event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public virtual event ProgressCompleteDelegate UploadComplete;
        public virtual event FilesOperationsCompleteDelegate DeleteMultiFilesComplete;
        public virtual event FilesOperationsCompleteDelegate RemoveMultiFilesComplete;
        public virtual event FilesOperationsCompleteDelegate RenameMultiFilesComplete;
        public virtual event ListFilesCompleteDelegate ListFilesComplete;
        public virtual event ErrorDelegate ErrorOccurred;
        public virtual event DownloadAbortedDelegate DownloadAborted;
        public virtual event userInfoCompleteDelegate userInfoComplete;
        public virtual event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public virtual event ThrottleDelegate Throttle;
        public virtual event MachineStatusInfoDelegate GetMachineInfoEvent;
        public virtual event UserFlagsDelegate UserFlagsEvent;
        public virtual event DeletedFilesFromWebDelegate DeletedfilesFromWebEvent;
        public virtual event DeleteFilesCompleteDelegate DeleteFilesComplete;

        public virtual void Dispose() { }
        public virtual void Upload(GSFile gsFile) { throw new NotImplementedException(); }
        public virtual void Upload(GSFile[] gsFiles) { throw new NotImplementedException(); }
        public virtual void Download(GSFile gsFile) { throw new NotImplementedException(); }
        public virtual void Download(GSFile[] gsFiles) { throw new NotImplementedException(); }
        public virtual void Delete(string fileName, string fileHash, long fileCost, long fileCompressedSize, long fileUnCompressedSize) { throw new NotImplementedException(); }
        public virtual void Delete(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize) { throw new NotImplementedException(); }
        public virtual void Remove(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize) { throw new NotImplementedException(); }
        public virtual void Rename(Dictionary<string, string> paths) { throw new NotImplementedException(); }
        public virtual void DeDuplicationCheck(GSFile[] filesToCheck) { throw new NotImplementedException(); }
        public virtual void ListFiles(string directory, bool listSubdirectories) { throw new NotImplementedException(); }
        public virtual void SetSettings(string parametersAsXML) { throw new NotImplementedException(); }
        public virtual void Abort(int errorCode) { throw new NotImplementedException(); }
        public virtual bool GeneralSOAPFunction(string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message, out string actionType) { throw new NotImplementedException(); }
        public virtual int GetMaxConnectionCount() { throw new NotImplementedException(); }
        public virtual void Pause() { throw new NotImplementedException(); }
        public virtual void Resume() { throw new NotImplementedException(); }
        public virtual bool RemoteSyncRequest(string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message) { throw new NotImplementedException(); }
        public virtual void CreateUser(string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message) { throw new NotImplementedException(); }
    }
}
