/*
 * Adapts the base online-handler operations (upload, download, delete, remove, rename,
 * de-duplication check, file listing and a general SOAP call) onto an XSPManager. Each operation
 * method creates a new XSPManager from the shared logger and temp directory, stores it in
 * _Manager, subscribes this handler's forwarding methods to the manager's inner events, then calls
 * the manager with the credentials and server values held in fields. SetSettings fills those
 * fields from an XML document and has to run before any operation, or empty strings and built-in
 * defaults are sent. The forwarders re-raise manager events as this handler's public events:
 * progress and deleted-files events go out asynchronously through BeginInvoke, all others
 * synchronously. Abort acts only on the manager from the most recent operation.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanreNor;
using JalteTra;

namespace Timeline.Online
{
    public class XspHandler : OnlineHandlerBase
    {
        #region Var

        #region Variable Declarations

        /// <summary>
        /// Static, so one logger is shared by every instance; every method calls it without a null
        /// check, so it must be assigned before any operation or SetSettings runs.
        /// </summary>
        public static Logger oLogger;
        private Object _disposeLock = new Object();
        private Boolean _disposed;
        /// <summary>
        /// Only sets _disposed, under _disposeLock; a second or later call sees the flag and
        /// returns without doing anything.
        /// </summary>
        public void Dispose()
        {
            lock (this._disposeLock)
            {
                if (this._disposed == true)
                {
                    return;
                }
                _disposed = true;
            }
        }
        private object lockObject = new object();
        private string _userName = string.Empty;
        private string _passWord = string.Empty;
        private string _serverName = string.Empty;
        private string _serverPageName = string.Empty;
        private string _port = string.Empty;
        /// <summary>
        /// Default transfer sizes: 1,048,576 bytes per chunk, and 5,242,880 bytes for the maximum
        /// file sizes; SetSettings replaces each of these only when its tag holds a value.
        /// </summary>
        private int _uploadChunkSize = 1024 * 1024;
        private int _downloadchunkSize = 1024 * 1024;
        private long _uploadFileMaxSize = 1024 * 1024 * 5;
        private long _downloadfileMaxSize = 1024 * 1024 * 5;
        /// <summary>
        /// Default file count of 10; the upload count is passed to the manager by the multi-file
        /// upload in the slot where the single upload passes a chunk size.
        /// </summary>
        private int _maxFilestoUpload = 10;
        private int _maxFilestoDownload = 10;
        private string _GUID = "";
        private string _systemAccount = string.Empty;
        private string _machineName = "";
        /// <summary>
        /// Default of 4,096 bytes, passed to the manager by both uploads and by the single-file
        /// download.
        /// </summary>
        private int _BufferSize = 1024 * 4;
        /// <summary>
        /// Replaced by every operation; earlier managers keep their subscriptions to this handler,
        /// and Abort only reaches the latest one.
        /// </summary>
        private XSPManager _Manager;
        /// <summary>
        /// Passed to each XSPManager constructor, so it must be set by SetSettings before the first
        /// operation.
        /// </summary>
        private string _TempDirPath = String.Empty;
        /// <summary>
        /// Public field behind the private BuildNumber property, which SetSettings fills from the
        /// BuildNumber tag.
        /// </summary>
        public string _BuildNumber = String.Empty;
        private string _UserID = String.Empty;
        private string _UserMachineID = String.Empty;

        #endregion Variable Declarations

        #region Log Creation

        static object LogCreationLock = new object();
        /// <summary>
        /// Copies the base class logger into the static field the first time only; the lock keeps
        /// concurrent constructions from racing on that check-then-assign.
        /// </summary>
        public XspHandler(LogSettings oSettings)
        {
            lock (LogCreationLock)
            {
                if (XspHandler.oLogger == null)
                {
                    XspHandler.oLogger = OnlineHandlerBase.oLogger;
                }
            }
        }
        /// <summary>
        /// Leaves the static logger as it already is, so it relies on an earlier construction or
        /// assignment having set it.
        /// </summary>
        public XspHandler()
        {
        }

        #endregion Log Creation

        #region Events
        /// <summary>
        /// Overrides of the base class events; each one is raised only by the private forwarding
        /// methods below when the current manager reports the matching inner event.
        /// </summary>
        public override event FileProgressDelegate DownloadProgress;
        public override event MultiFilesCompleteDelegate DownloadMultiFilesComplete;
        public override event ProgressCompleteDelegate DownloadComplete;
        public override event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;

        public override event FileProgressDelegate UploadProgress;
        public override event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public override event ProgressCompleteDelegate UploadComplete;

        public override event FilesOperationsCompleteDelegate DeleteMultiFilesComplete;
        public override event FilesOperationsCompleteDelegate RemoveMultiFilesComplete;
        public override event FilesOperationsCompleteDelegate RenameMultiFilesComplete;
        public override event ListFilesCompleteDelegate ListFilesComplete;

        public override event ErrorDelegate ErrorOccurred;
        public override event DownloadAbortedDelegate DownloadAborted;

        public override event userInfoCompleteDelegate userInfoComplete;
        public override event DeDuplicationCheckDelegate FilesDeDuplicationCheck;

        public override event ThrottleDelegate Throttle;
        public override event MachineStatusInfoDelegate GetMachineInfoEvent;
        public override event UserFlagsDelegate UserFlagsEvent;
        public override event DeletedFilesFromWebDelegate DeletedfilesFromWebEvent;
        #endregion Events

        #region Properties
        /// <summary>
        /// Private pass-through properties; SetSettings writes through them while the operation
        /// methods read the backing fields directly.
        /// </summary>
        private string userName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        private int BufferSize
        {
            get { return _BufferSize; }
            set { _BufferSize = value; }
        }
        private string passWord
        {
            get { return _passWord; }
            set { _passWord = value; }
        }
        private string systemAccount
        {
            get { return _systemAccount; }
            set { _systemAccount = value; }
        }
        private string port
        {
            get { return _port; }
            set { _port = value; }
        }
        private string BuildNumber
        {
            get { return _BuildNumber; }
            set { _BuildNumber = value; }
        }
        private int uploadChunkSize
        {
            get { return _uploadChunkSize; }
            set { _uploadChunkSize = value; }
        }
        private long uploadFileMaxSize
        {
            get { return _uploadFileMaxSize; }
            set { _uploadFileMaxSize = value; }
        }
        private int downloadChunkSize
        {
            get { return _downloadchunkSize; }
            set { _downloadchunkSize = value; }
        }
        private long downloadFileMaxSize
        {
            get { return _downloadfileMaxSize; }
            set { _downloadfileMaxSize = value; }
        }
        private string serverName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }
        private string serverPageName
        {
            get { return _serverPageName; }
            set { _serverPageName = value; }
        }
        private string UserID
        {
            get { return _UserID; }
            set { _UserID = value; }
        }
        private string UserMachineID
        {
            get { return _UserMachineID; }
            set { _UserMachineID = value; }
        }
        private int maxFilestoUpload
        {
            get { return _maxFilestoUpload; }
            set { _maxFilestoUpload = value; }
        }
        private int maxFilestoDownload
        {
            get { return _maxFilestoDownload; }
            set { _maxFilestoDownload = value; }
        }
        private string GUID
        {
            get { return this._GUID; }
            set { this._GUID = value; }
        }
        private string machineName
        {
            get { return _machineName; }
            set { _machineName = value; }
        }
        private string TempDirPath
        {
            get { return _TempDirPath; }
            set { _TempDirPath = value; }
        }

        #endregion Properties
        #endregion Variable Declarations

        #region Upload

        /// <summary>
        /// Uploads one file in chunks, picking the chunk size from the file's uncompressed size
        /// before handing everything to the manager.
        /// </summary>
        public override void Upload(GSFile gsFile)
        {
             
            oLogger.LogToFile("XspHandler Upload Chuckes", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
          
            // All subscriptions are attached before UploadSingleFile is called so that events the
            // manager raises during the call reach this handler.
            _Manager.UploadProgressInner += new FileProgressDelegate(SendManager_UploadProgressInner);
            _Manager.UploadCompleteInner += new ProgressCompleteDelegate(SendManager_UploadCompleteInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.UserFlagsEventInner += new UserFlagsDelegate(_Manager_UserFlagsEventInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.ThrottleInner += new ThrottleDelegate(_Manager_ThrottleInner);
            _Manager.DeletedFilesFromWebEventsInner += new DeletedFilesFromWebDelegate(_Manager_DeletedFilesFromWebEventsInner);

            Dictionary<string, string> files = new Dictionary<string, string>();
            files.Add(gsFile.fileSource, gsFile.fileDestination);
            int chunkSize = this._uploadChunkSize;
            // This value is only logged; for example a 50,000,000-byte file logs 5000 here, but
            // the chunk size actually used comes from the calculator below.
            double filteredChunckSize = gsFile.fileUnCompressedSize / 10000d;
            oLogger.LogToFile("File Size: " + gsFile.fileUnCompressedSize);
            oLogger.LogToFile("Unfiltered ChunkSize: " + filteredChunckSize);
            // The calculator singleton maps the uncompressed size (cast to ulong) to a chunk size.
            int ChunkFromConfigFile = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)gsFile.fileUnCompressedSize);
            oLogger.LogToFile("Filtered ChunkSize: " + ChunkFromConfigFile);

            // A result of zero or less falls back to the configured size; e.g. a calculator result
            // of 0 leaves 1,048,576, or whatever the ChunkSize tag set.
            if (ChunkFromConfigFile > 0)
                chunkSize = ChunkFromConfigFile;

            // Uploads go to _serverPageName, while delete, remove, rename, de-duplication and
            // listing go to _serverName.
            _Manager.UploadSingleFile(this._serverPageName, this._userName, this._passWord,
                this._machineName, this._GUID, chunkSize, this._BufferSize, gsFile, this.UserMachineID, this.UserID);

            oLogger.LogToFile("XspHandler Upload Chunkes", LogActionStatus.End);

        }

        /// <summary>
        /// Passes the user flags on synchronously, skipped when nobody is subscribed.
        /// </summary>
        void _Manager_UserFlagsEventInner(int flags)
        {
            if (UserFlagsEvent != null)
            {
                UserFlagsEvent(flags);
            }
        }

        /// <summary>
        /// The event is copied to a local before the null check so an unsubscribe between check and
        /// call cannot leave it null; BeginInvoke runs the subscriber on a thread-pool thread
        /// without waiting for it, and no EndInvoke callback is given.
        /// </summary>
        void _Manager_DeletedFilesFromWebEventsInner(string sFilesAsXMLString)
        {
            DeletedFilesFromWebDelegate handler = DeletedfilesFromWebEvent;
            if (handler != null)
                handler.BeginInvoke(sFilesAsXMLString, null, null);
        }

        /// <summary>
        /// Multi-file upload skips the chunk-size calculation and reports completion through
        /// UploadMultiFilesComplete rather than UploadComplete.
        /// </summary>
        public override void Upload(GSFile[] gsFile)
        {
            oLogger.LogToFile("XspHandler Upload Multi Files", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
          
            _Manager.UploadProgressInner += new FileProgressDelegate(SendManager_UploadProgressInner);
            _Manager.UploadMultiFilesCompleteInner += new MultiFilesCompleteDelegate(_Manager_UploadMultiFilesCompleteInner);
            _Manager.UserFlagsEventInner += new UserFlagsDelegate(_Manager_UserFlagsEventInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.ThrottleInner += new ThrottleDelegate(_Manager_ThrottleInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.DeletedFilesFromWebEventsInner += new DeletedFilesFromWebDelegate(_Manager_DeletedFilesFromWebEventsInner);

            _Manager.UploadMultiFiles(this._serverPageName, this._userName, this._passWord, 
                this._machineName, this._GUID, this._maxFilestoUpload, this._BufferSize, gsFile, this.UserMachineID, this.UserID);

            oLogger.LogToFile("XspHandler Upload Multi Files", LogActionStatus.End);
        }

        /// <summary>
        /// Passes the throttle signal on synchronously when someone is subscribed.
        /// </summary>
        void _Manager_ThrottleInner()
        {
            if (this.Throttle != null)
            {
                Throttle();
            }
        }

        /// <summary>
        /// The four arrays are handed on unchanged, as the manager produced them.
        /// </summary>
        void _Manager_UploadMultiFilesCompleteInner(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] filesSize)
        {
            if (UploadMultiFilesComplete != null)
                UploadMultiFilesComplete(filesName, isSucceded, errorCode, filesSize);
        }

        /// <summary>
        /// Reports one finished single-file upload with its success flag and error code.
        /// </summary>
        void SendManager_UploadCompleteInner(string fileName, bool succeed, DalvoniaErrorCodes errorCode)
        {
            if (UploadComplete != null)
                UploadComplete(fileName, succeed, errorCode);
        }

        /// <summary>
        /// Raised asynchronously so a slow progress subscriber does not hold up the transfer; the
        /// delegate itself is passed as the async state so EndProgressCallBack can call EndInvoke
        /// on it.
        /// </summary>
        void SendManager_UploadProgressInner(string fileName, long transferred, long totalSize, int uploadCount, long TransferredBUffer, bool isVerify)
        {
            if (UploadProgress != null)
            {
                UploadProgress.BeginInvoke(fileName, transferred, totalSize, uploadCount, TransferredBUffer, isVerify, new AsyncCallback(EndProgressCallBack), UploadProgress);
            }
        }



        void _Manager_ErrorOccurredInner(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (ErrorOccurred != null)
                ErrorOccurred(errorCode, errorMessage);
        }

        /// <summary>
        /// Completion callback shared by upload and download progress; EndInvoke finishes the
        /// asynchronous call and rethrows any subscriber exception here, where it is logged instead
        /// of escaping on the thread-pool thread.
        /// </summary>
        private void EndProgressCallBack(IAsyncResult oFileProgressDelegate)
        {
            try
            {
                // The AsyncState is the FileProgressDelegate that was passed as the last
                // BeginInvoke argument in the progress forwarders.
                FileProgressDelegate tmpFileProgressDelegate = oFileProgressDelegate.AsyncState as FileProgressDelegate;
                tmpFileProgressDelegate.EndInvoke(oFileProgressDelegate);
            }
            catch (Exception ex)
            {
                oLogger.LogToFile("Xsp Handler End Invoke Exception :: Ex Message ::::  " + ex.Message, LogActionStatus.Start);
            }
        }

        #endregion Upload

        #region Download

        /// <summary>
        /// Downloads one file in chunks; besides the source-to-destination pair it passes the
        /// file's size, resume offset, hash and compressed and uncompressed sizes.
        /// </summary>
        public override void Download(GSFile gsfile)
        {
            oLogger.LogToFile("Xsp Handler Download Chuckes", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
          
            _Manager.DownloadCompleteInner += new ProgressCompleteDelegate(GetManager_DownloadCompleteInner);
            _Manager.ProgressDownloadSingleCompleteInner += new ProgressDownloadSingleCompleteDelegate(_Manager_ProgressDownloadSingleCompleteInner);
            _Manager.DownloadProgressInner += new FileProgressDelegate(GetManager_DownloadProgressInner);
            _Manager.DownloadAbortedInner += new DownloadAbortedDelegate(GetManager_DownloadAbortedInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.ThrottleInner += new ThrottleDelegate(_Manager_ThrottleInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);

            // A one-entry map from source to destination, the form GetNormalFiles takes; Add would
            // throw only on a duplicate key, which one entry cannot have.
            Dictionary<string, string> files = new Dictionary<string, string>();
            files.Add(gsfile.fileSource, gsfile.fileDestination);
            // Uses the download chunk size, which SetSettings sets from the same ChunkSize tag as
            // the upload chunk size.
            _Manager.GetNormalFiles(this._serverPageName, this._userName, this._passWord, 
                this._machineName, this._GUID, files, this._downloadchunkSize, gsfile.fileSize, 
                gsfile.offset, this._BufferSize, gsfile.fileHash, 
                gsfile.fileCompressedSize, gsfile.fileUnCompressedSize, this.UserID, 
                this.UserMachineID);

            oLogger.LogToFile("Xsp Handler Download Chuckes", LogActionStatus.End);
        }

        /// <summary>
        /// Multi-file download goes through GetSmallFiles, which takes the file array directly with
        /// no chunk size, buffer size or file-count limit.
        /// </summary>
        public override void Download(GSFile[] gsfile)
        {
            oLogger.LogToFile("Xsp Handler Download Multi Files", LogActionStatus.Start);

            // Unlike the single download, this path has no DownloadComplete or
            // ProgressDownloadSingleComplete subscription; results arrive through
            // MultiFilesCompleteInner.
            _Manager = new XSPManager(oLogger, _TempDirPath);            
           
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.MultiFilesCompleteInner += new MultiFilesCompleteDelegate(_Manager_MultiFilesCompleteInner);
            _Manager.DownloadProgressInner += new FileProgressDelegate(_Manager_DownloadProgressInner);
            _Manager.DownloadAbortedInner += new DownloadAbortedDelegate(_Manager_DownloadAbortedInner);
            _Manager.ThrottleInner += new ThrottleDelegate(_Manager_ThrottleInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);

            _Manager.GetSmallFiles(this._serverPageName, this._userName, this._passWord,
                this._machineName, this._GUID, gsfile, this.UserID, this.UserMachineID);

            oLogger.LogToFile("Xsp Handler Download Multi Files", LogActionStatus.End);
        }
        /// <summary>
        /// Reports an aborted download for the multi-file path.
        /// </summary>
        void _Manager_DownloadAbortedInner(string fileName)
        {
            if (DownloadAborted != null)
                DownloadAborted(fileName);
        }

        /// <summary>
        /// Same asynchronous progress forwarding as the upload path, routed to DownloadProgress for
        /// multi-file downloads.
        /// </summary>
        void _Manager_DownloadProgressInner(string fileName, long transferred, long totalSize, int downloadCount, long TransferrBuffer, bool verify)
        {
            if (DownloadProgress != null)
            {
                DownloadProgress.BeginInvoke(fileName, transferred, totalSize, downloadCount, TransferrBuffer, verify, new AsyncCallback(EndProgressCallBack), DownloadProgress);
            }
        }

        /// <summary>
        /// Same body as the multi-file forwarder; this one is subscribed by the single-file
        /// download.
        /// </summary>
        void GetManager_DownloadProgressInner(string fileName, long transferred, long totalSize, int downloadCount, long TransferrBuffer, bool verify)
        {
            if (DownloadProgress != null)
            {
                DownloadProgress.BeginInvoke(fileName, transferred, totalSize, downloadCount, TransferrBuffer, verify, new AsyncCallback(EndProgressCallBack), DownloadProgress);
            }
        }
        /// <summary>
        /// Reports an aborted download for the single-file path.
        /// </summary>
        void GetManager_DownloadAbortedInner(string fileName)
        {
            if (DownloadAborted != null)
                DownloadAborted(fileName);
        }

        /// <summary>
        /// Reports one finished chunked download with its success flag and error code.
        /// </summary>
        void GetManager_DownloadCompleteInner(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            if (DownloadComplete != null)
                DownloadComplete(fileName, succeded, errorCode);
        }
            
        /// <summary>
        /// Carries the file size along with the result, unlike DownloadComplete.
        /// </summary>
        void _Manager_ProgressDownloadSingleCompleteInner(string fileName, bool succeded, DalvoniaErrorCodes errorCode, long fileSize)
        {
            if (ProgressDownloadSingleComplete != null)
                 ProgressDownloadSingleComplete(fileName, succeded, errorCode, fileSize);
        }
        
        /// <summary>
        /// Multi-file download results are re-raised as DownloadMultiFilesComplete with the arrays
        /// unchanged.
        /// </summary>
        void _Manager_MultiFilesCompleteInner(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode,int[] filesSize)
        {
            if (DownloadMultiFilesComplete != null)
                DownloadMultiFilesComplete(filesName, isSucceded, errorCode, filesSize);
        }

        #endregion Download

        #region Delete

        /// <summary>
        /// Wraps each scalar into a one-element array so a single delete goes through the same
        /// array-based DeleteFiles call as the list overload, with element 0 of every array
        /// describing the same file.
        /// </summary>
        public override void Delete(string path, string fileHash, long fileCost, long fileCompressedSize, long fileUnCompressedSize)
        {
            oLogger.LogToFile("Xsp Handler Delete", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
          
            string[] filesName = new string[1];
            filesName[0] = path;
            string[] filesHash = new string[1];
            filesHash[0] = fileHash;
            long[] filesCost = new long[1];
            filesCost[0] = fileCost;
            long[] filesCompressedSize = new long[1];
            filesCompressedSize[0] = fileCompressedSize;
            long[] filesUnCompressedSize = new long[1];
            filesUnCompressedSize[0] = fileUnCompressedSize;
            _Manager.DeleteMultiFilesCompleteInner += new FilesOperationsCompleteDelegate(_Manager_DeleteMultiFilesCompleteInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);

            // The final 0 argument is passed the same way by every delete, remove, rename and
            // de-duplication call in this class.
            _Manager.DeleteFiles(this._userName, this._passWord, this._serverName, this._machineName, this._GUID,
                filesName, filesHash, filesCost, filesCompressedSize, filesUnCompressedSize, 0);

            oLogger.LogToFile("Xsp Handler Delete", LogActionStatus.End);
        }

        /// <summary>
        /// Copies the path list into an array; the hash, cost and size arrays are passed through
        /// unchanged beside the names, as the single-file overload pairs them by index.
        /// </summary>
        public override void Delete(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize)
        {
            oLogger.LogToFile("Xsp Handler Delete List", LogActionStatus.Start);
            _Manager = new XSPManager(oLogger, _TempDirPath);
           
            _Manager.DeleteMultiFilesCompleteInner += new FilesOperationsCompleteDelegate(_Manager_DeleteMultiFilesCompleteInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            string[] filesNames = this.GetFiles(paths);
            _Manager.DeleteFiles(this._userName, this._passWord, this._serverName, this._machineName, this._GUID,
                filesNames, fileHash, fileCost, filesCompressedSize, filesUnCompressedSize, 0);

            oLogger.LogToFile("Xsp Handler Delete List", LogActionStatus.End);
        }

        /// <summary>
        /// Re-raises the manager's delete result with its error code, message and file names
        /// unchanged.
        /// </summary>
        void _Manager_DeleteMultiFilesCompleteInner(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            this.DeleteMultiFilesComplete(errorCode, errorMessage, filesNames);
        }

        #endregion Delete

        #region Remove

        /// <summary>
        /// Same flow as the list delete, but calls RemoveFiles and reports through
        /// RemoveMultiFilesComplete.
        /// </summary>
        public override void Remove(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize)
        {
            oLogger.LogToFile("Xsp Handler remove List", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
           
            _Manager.RemoveMultiFilesCompleteInner += new FilesOperationsCompleteDelegate(_Manager_RemoveMultiFilesCompleteInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            string[] filesNames = this.GetFiles(paths);
            _Manager.RemoveFiles(this._userName, this._passWord, this._serverName, this._machineName, this._GUID,
                filesNames, fileHash, fileCost, filesCompressedSize, filesUnCompressedSize, 0);

            oLogger.LogToFile("Xsp Handler remove List", LogActionStatus.End);
        }

        /// <summary>
        /// Re-raises the manager's remove result unchanged.
        /// </summary>
        void _Manager_RemoveMultiFilesCompleteInner(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            this.RemoveMultiFilesComplete(errorCode, errorMessage, filesNames);
        }

        #endregion Remove

        #region Rename

        /// <summary>
        /// Passes the caller's path dictionary to RenameFiles as it is.
        /// </summary>
        public override void Rename(Dictionary<string, string> paths)
        {
            oLogger.LogToFile("Xsp Handler rename List", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
         
            _Manager.RenameMultiFilesCompleteInner += new FilesOperationsCompleteDelegate(_Manager_RenameMultiFilesCompleteInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);

            _Manager.RenameFiles(this._userName, this._passWord, this._serverName, this._machineName, this._GUID,
                paths, 0);

            oLogger.LogToFile("Xsp Handler rename List", LogActionStatus.End);
        }

        /// <summary>
        /// Re-raises the manager's rename result unchanged.
        /// </summary>
        void _Manager_RenameMultiFilesCompleteInner(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            this.RenameMultiFilesComplete(errorCode, errorMessage, filesNames);
        }

        #endregion Rename

        #region DeDuplicationCheck

        /// <summary>
        /// Sends the files to the manager for a de-duplication check; results come back per file
        /// through FilesDeDuplicationCheck, along with any user-flag and deleted-files notices the
        /// manager raises.
        /// </summary>
        public override void DeDuplicationCheck(GSFile[] filesToCheck)
        {
            oLogger.LogToFile("Xsp Handler DeDuplicationCheck", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
          
            _Manager.FilesDeDuplicationCheckInner += new DeDuplicationCheckDelegate(_Manager_FilesDeDuplicationCheckInner);

            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.UserFlagsEventInner += new UserFlagsDelegate(_Manager_UserFlagsEventInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.DeletedFilesFromWebEventsInner += new DeletedFilesFromWebDelegate(_Manager_DeletedFilesFromWebEventsInner);

            _Manager.DeDuplicationCheck(this._userName, this._passWord, this._serverName, this._machineName, this._GUID, filesToCheck, 0);

            oLogger.LogToFile("Xsp Handler DeDuplicationCheck", LogActionStatus.End);
        }

        /// <summary>
        /// Re-raises the per-file error codes and IDs from the manager without looking at them.
        /// </summary>
        void _Manager_FilesDeDuplicationCheckInner(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sFilesIDz)
        {
            this.FilesDeDuplicationCheck(filesName, errorCode, sFilesIDz);
        }

        #endregion DeDuplicationCheck

        #region ListFiles

        /// <summary>
        /// Asks the manager for the user's file list under one directory, optionally including
        /// subdirectories; the result arrives through ListFilesComplete.
        /// </summary>
        public override void ListFiles(string directory, bool listSubdirectories)
        {
            oLogger.LogToFile("Xsp Handler List of Files", LogActionStatus.Start);

            _Manager = new XSPManager(oLogger, _TempDirPath);
           
            _Manager.ListFilesCompleteInner += new ListFilesCompleteDelegate(getFiles_ListFilesCompleteInner);
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);

            _Manager.GetUserListOfFiles(this._userName, this._passWord, this._serverName, this._machineName, this._GUID, directory, listSubdirectories);

            oLogger.LogToFile("Xsp Handler List of Files", LogActionStatus.End);
        }

        /// <summary>
        /// Re-raises the list of GSFile entries built by the manager.
        /// </summary>
        void getFiles_ListFilesCompleteInner(List<GSFile> fileName)
        {
            this.ListFilesComplete(fileName);
        }

        #endregion ListFiles

        #region Settings

        /// <summary>
        /// Loads the settings XML and copies each tag into its field; a tag that is missing comes
        /// back as an empty string. Any exception, such as malformed XML or a non-numeric size, is
        /// caught and reported as GV_FILE_PARSING_EXCEPTION, and fields assigned before the failure
        /// keep their new values while later ones keep the old ones.
        /// </summary>
        public override void SetSettings(string ParametersAsXML)
        {
            try
            {
                oLogger.LogToFile("   XspHandler SetSettings", LogActionStatus.Start);

                XmlDocument xmlSettingsDocument = new XmlDocument();
                xmlSettingsDocument.LoadXml(ParametersAsXML);

                oLogger.LogToFile("   XspHandler SetSettings Settings XML Loaded Successfully", LogActionStatus.OK);

                this.userName = GetValue(xmlSettingsDocument, "Username");

                // The + binds tighter than ??, so the fallback applies to the whole concatenated
                // string, which is never null; a null name simply concatenates as empty.
                oLogger.LogToFile("   XspHandler SetSettings Username: " + this.userName ?? "", LogActionStatus.OK);

                // An empty username is only logged, together with the input length and the current
                // stack trace; loading goes on with the remaining tags.
                if (string.IsNullOrEmpty(this.userName))
                {
                    oLogger.LogToFile("****************************************************************");
                    oLogger.LogException("Username is empty");
                    oLogger.LogToFile("settings file length: " + (ParametersAsXML == null ? 0 : ParametersAsXML.Length));
                    oLogger.LogToFile("Could not get username from file");
                    oLogger.LogToFile(Environment.StackTrace);
                    oLogger.LogToFile("****************************************************************");

                }
                this.passWord = GetValue(xmlSettingsDocument, "Password");
                this.GUID = GetValue(xmlSettingsDocument, "GUID");
                oLogger.LogToFile("   XspHandler SetSettings GUID: " + GUID ?? "", LogActionStatus.OK);

                this.systemAccount = GetValue(xmlSettingsDocument, "SystemAccount");

                this.machineName = GetValue(xmlSettingsDocument, "MachineName");

                BuildNumber = GetValue(xmlSettingsDocument, "BuildNumber");

                TempDirPath = GetValue(xmlSettingsDocument, "TempDirPath");
                oLogger.LogToFile("   XspHandler SetSettings TempDirPath: " + TempDirPath, LogActionStatus.OK);

                // Both serverName and serverPageName are read from the ServerPageName tag, so they
                // start out equal before the scheme rewrite below.
                this.serverName = GetValue(xmlSettingsDocument, "ServerPageName");

                oLogger.LogToFile("   XspHandler SetSettings ServerServiceName: " + this.serverName, LogActionStatus.OK);

                this.serverPageName = GetValue(xmlSettingsDocument, "ServerPageName");

                oLogger.LogToFile("   XspHandler SetSettings ServerPageName: " + this.serverPageName, LogActionStatus.OK);

                if (!Dalvonia.Settings.GetInstance()._Configurations.EnableSSL && !Dalvonia.Settings.GetInstance().IsForcedSSL())
                {
                    this.serverPageName = this.serverPageName.Replace("https://", "http://");
                }
                else
                {
                    this.serverPageName = this.serverPageName.Replace("http://", "https://");
                }


                // Same rewrite for serverName, using the same two settings.
                if (!Dalvonia.Settings.GetInstance()._Configurations.EnableSSL && !Dalvonia.Settings.GetInstance().IsForcedSSL())
                {
                    this.serverName = this.serverName.Replace("https://", "http://");
                }
                else
                {
                    this.serverName = this.serverName.Replace("http://", "https://");
                }

                UserID = GetValue(xmlSettingsDocument, "UserID");
                UserMachineID = GetValue(xmlSettingsDocument, "MachineID");

                // Numeric tags are parsed only when non-empty, so a missing tag keeps the default;
                // GetValue is called once for the check and again for the parse.
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "UploadFileMaxSize")))
                    this.uploadFileMaxSize = long.Parse(GetValue(xmlSettingsDocument, "UploadFileMaxSize"));
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "DownloadFileMaxSize")))
                    this.downloadFileMaxSize = long.Parse(GetValue(xmlSettingsDocument, "DownloadFileMaxSize"));
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "MaxFilesToDownload")))
                    this.maxFilestoDownload = Convert.ToInt32(GetValue(xmlSettingsDocument, "MaxFilesToDownload"));
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "MaxFilesToUpload")))
                    this.maxFilestoUpload = Convert.ToInt32(GetValue(xmlSettingsDocument, "MaxFilesToUpload"));
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "BufferSize")))
                    this.BufferSize = int.Parse(GetValue(xmlSettingsDocument, "BufferSize"));
                // The single ChunkSize tag sets the upload chunk size here and the download chunk
                // size just below.
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "ChunkSize")))
                    this.uploadChunkSize = int.Parse(GetValue(xmlSettingsDocument, "ChunkSize"));
                
                // get the download chunkSize
                if (!string.IsNullOrEmpty(GetValue(xmlSettingsDocument, "ChunkSize")))
                    this.downloadChunkSize = Convert.ToInt32(GetValue(xmlSettingsDocument, "ChunkSize"));

            }
            catch (Exception ex)
            {
                // Settings failures are reported through ErrorOccurred rather than thrown, so a
                // caller has to subscribe to that event to learn that loading failed.
                oLogger.LogToFile("   XspHandler SetSettings: " + ex.Message, LogActionStatus.OK, LogActionType.ConsoleWrite);
                if (this.ErrorOccurred != null)
                    this.ErrorOccurred(DalvoniaErrorCodes.GV_FILE_PARSING_EXCEPTION, ex.Message);
            }

            // Written whether or not parsing failed, because it sits outside the try block.
            oLogger.LogToFile("   XspHandler SetSettings", LogActionStatus.End);
        }

        #endregion Settings

        #region Abort

        /// <summary>
        /// Does nothing before the first operation; otherwise it tells the latest manager whether
        /// the abort was a user request, true only when errorCode equals GV_USER_ABORTED_REQUEST.
        /// </summary>
        public override void Abort(int errorCode)
        {

            if (_Manager != null)
                _Manager.Abort(errorCode == (int)DalvoniaErrorCodes.GV_USER_ABORTED_REQUEST);
        }
        #endregion Abort

        /// <summary>
        /// Makes a blocking call against _serverName and hands back the manager's error code,
        /// message and action type through the out parameters; the return value is the manager's
        /// own success flag.
        /// </summary>
        public override bool GeneralSOAPFunction(string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message, out string actionType)
        {
            oLogger.LogToFile("   XspHandler GeneralSOAPFunction START", LogActionStatus.OK);

            _Manager = new XSPManager(oLogger, _TempDirPath);
           
            _Manager.ErrorOccurredInner += new ErrorDelegate(_Manager_ErrorOccurredInner);
            _Manager.MachineStatusInfoInner += new MachineStatusInfoDelegate(_Manager_MachineStatusInfoInner);
            _Manager.UserFlagsEventInner += new UserFlagsDelegate(_Manager_UserFlagsEventInner);

            string tempMessage = "", tempActionType = "";
            DalvoniaErrorCodes tempErrorCode;

            bool operationSucceeded = _Manager.GeneralSOAPFunction(this._serverName, settingsAsXml,
                out tempErrorCode, out tempMessage, out tempActionType);

            errorCode = tempErrorCode;
            message = tempMessage;
            actionType = tempActionType;

            if (operationSucceeded) 
                return true;

            return false;
        }


        /// <summary>
        /// Passes machine status on synchronously when someone is subscribed; every operation
        /// method attaches this forwarder.
        /// </summary>
        void _Manager_MachineStatusInfoInner(MachineStatusInfo oMachineInfo)
        {
            if (this.GetMachineInfoEvent != null)
                this.GetMachineInfoEvent(oMachineInfo);
        }

        /// <summary>
        /// Returns 0 in every case.
        /// </summary>
        public override int GetMaxConnectionCount()
        {
            return 0;
        }

        /// <summary>
        /// Has no effect on a transfer in progress.
        /// </summary>
        public override void Pause()
        {
        }

        /// <summary>
        /// Has no effect on a transfer in progress.
        /// </summary>
        public override void Resume()
        {
        }

        #region Helper Functions

        /// <summary>
        /// Turns every '/' into '\', e.g. "a/b/c" becomes "a\b\c".
        /// </summary>
        protected string LinuxToWindows(string Path)
        {
            string path = Path.Replace("/", "\\");
            return path;
        }
        /// <summary>
        /// Turns every '\' into '/', e.g. "a\b" becomes "a/b".
        /// </summary>
        private string WindowsToLinux(string Path)
        {
            string path = Path.Replace("\\", "/");
            return path;
        }

        /// <summary>
        /// Copies the list into a new array in the same order; a null list throws when its Count is
        /// read.
        /// </summary>
        private string[] GetFiles(List<string> paths)
        {
            string[] filesPath = new string[paths.Count];
            for (int i = 0; i < paths.Count; i++)
            {
                filesPath[i] = paths[i];
            }
            return filesPath;
        }

        /// <summary>
        /// Returns the inner text of the first element with that tag name anywhere in the document,
        /// matched case-sensitively; e.g. "&lt;S&gt;&lt;Username&gt;u&lt;/Username&gt;&lt;/S&gt;"
        /// gives "u" for "Username". The result is an empty string when the tag is absent, when the
        /// whole document has no text at all, or when the lookup throws, in which case the
        /// exception is only logged.
        /// </summary>
        private string GetValue(XmlDocument settings, string settingName)
        {
            string value = string.Empty;
            if (settings.InnerText != string.Empty)
            {
                try
                {
                    XmlNodeList xnList = settings.GetElementsByTagName(settingName);
                    if (xnList.Count != 0)
                    {
                        XmlNode xnPersonalDetailsNode = xnList[0];
                        value = xnPersonalDetailsNode.InnerText;
                    }
                }
                catch (Exception ex)
                {
                    oLogger.LogToFile("Xsp Handler GetValue Private Function: " + ex.Message, LogActionStatus.End);
                }
            }
            return value;
        }

        #endregion Helper Functions

    }
}
