using System.Collections.Generic;

namespace LanreNor
{
    // The delegates and events shared by the online manager (BririRo.DalvoniaOnlineManager) and the engine's handlers.
    public class SharedEvents
    {
        public delegate void ActionCompeleteDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionErrorDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionProgressDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void BackupManagerSendUIStatusDelegate(BackupStatus oBackupStatus);
        public delegate void BackupProgressDelegate(BackupProgressInfo oProgressInfo);
        public delegate void CheckCacheDelegate();
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);

        public delegate void FileProgressDelegate(string fileName, long transferred, long totalSize, int count, long transferredBuffer, ulong fileId, bool isVerify);
        public delegate void ProgressCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode);
        public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode, ulong fileId);
        public delegate void MultiFilesCompleteDelegate(UploadedFileInfo[] files, DalvoniaErrorCodes[] errorCodes);
        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);
        public delegate void MetaFunctionsCompleteDelegate(string xml);
        public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCodes, string[] filesGUIDs, string[] filesIDs);
        public delegate void CheckDeDpQueComplete();
        public delegate void WebDeletedFilesComplete(List<string> lstDeletedFiles);
        public delegate void UserFlagsUpdate(int nFlags);
        public delegate void ReportSpeedDelegate(double dSpeedInBytes);
        public delegate void RenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void DeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void DownloadAbortedDelegate(string fileName);
        public delegate void userInfoCompleteDelegate(string userInfoXML);

        public virtual event FileProgressDelegate UploadProgress;
        public virtual event FileProgressDelegate DownloadProgress;
        public virtual event ProgressCompleteDelegate UploadComplete;
        public virtual event ProgressCompleteDelegate DownloadComplete;
        public virtual event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public virtual event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public virtual event ErrorDelegate ErrorOccurred;
        public virtual event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;
        public virtual event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public virtual event CheckDeDpQueComplete CheckDeDupQueCompleteEvent;
        public virtual event WebDeletedFilesComplete WebDeletedFilesCompleteEvent;
        public virtual event UserFlagsUpdate UserFlagsUpdateEvent;
        public virtual event ReportSpeedDelegate ReportSpeedEvent;
        public virtual event RenameFilesCompleteDelegate RenameFilesComplete;
        public virtual event DeleteFilesCompleteDelegate DeleteFilesComplete;
        public virtual event DownloadAbortedDelegate DownloadAborted;
        public virtual event userInfoCompleteDelegate userInfoComplete;
    }
}
