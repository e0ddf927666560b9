using System;
using System.Threading;
using System.Web;
using ChunkSizeCalculator;
using JalteTra;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using Dalvonia;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        private Logger _logger;
        private string _TempFolder = string.Empty;

        private string _userAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.111 Safari/537.36";

        private Settings _settingsobj = Settings.GetInstance();

        public XSPManager(Logger ologger, string _tempFolder)
            : base()
        {
            _logger = ologger;
            _TempFolder = _tempFolder;
            BuildUserAgent();
        }

        private void BuildUserAgent()
        {
            string osInfo = string.Format("Windows NT {0}.{1}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
            bool isWOW64 = IntPtr.Size == 8;
            _userAgent = string.Format("Mozilla/5.0 ({0}{1}) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.111 Safari/537.36",
                osInfo,
                isWOW64 ? "; WOW64" : "");
        }
       
        #region XSP events

        /// <summary>
        /// simple upload progress event
        /// </summary>
        public event FileProgressDelegate UploadProgressInner;
        /// <summary>
        /// simple upload complete event
        /// </summary>
        public event ProgressCompleteDelegate UploadCompleteInner;

        /// <summary>
        /// simple download progress event
        /// </summary>
        public event FileProgressDelegate DownloadProgressInner;
        /// <summary>
        /// when a single file download is completed
        /// </summary>
        public event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleCompleteInner;
        /// <summary>
        /// simple download complete event
        /// </summary>
        public event ProgressCompleteDelegate DownloadCompleteInner;

        /// <summary>
        /// when all the multiple files download are completed
        /// </summary>
        public event MultiFilesCompleteDelegate MultiFilesCompleteInner;
        /// <summary>
        /// when all the multiple files upload are completed
        /// </summary>
        public event MultiFilesCompleteDelegate UploadMultiFilesCompleteInner;

        /// <summary>
        /// when all the multiple files delete are completed
        /// </summary>
        public event FilesOperationsCompleteDelegate DeleteMultiFilesCompleteInner;
        /// <summary>
        /// when all the multiple files remove are completed
        /// </summary>
        public event FilesOperationsCompleteDelegate RemoveMultiFilesCompleteInner;
        /// <summary>
        /// when all the multiple files rename are completed
        /// </summary>
        public event FilesOperationsCompleteDelegate RenameMultiFilesCompleteInner;
        /// <summary>
        /// simple ListFiles complete
        /// </summary>
        public event ListFilesCompleteDelegate ListFilesCompleteInner;

        /// <summary>
        /// download aborted event
        /// </summary>
        public event DownloadAbortedDelegate DownloadAbortedInner;

        /// <summary>
        /// error occurred during download/upload process
        /// </summary>
        public event ErrorDelegate ErrorOccurredInner;

        public event userInfoCompleteDelegate userInfoCompleteInner;
        public event DeDuplicationCheckDelegate FilesDeDuplicationCheckInner;
        public event MachineStatusInfoDelegate MachineStatusInfoInner;

        public event UserFlagsDelegate UserFlagsEventInner;
       
        /// <summary>
        /// throttle events occured during operations wia web requests - (get,put moce,copy with objectid)
        /// </summary>
        public event ThrottleDelegate ThrottleInner;
        /// <summary>
        /// when delete file on web- the objecctId are returned
        /// also contain all objectIds of all deleted files in web
        /// du we may have deleted folders as well ... so we need to know the objectId of them
        /// that's why there is a "no files found" event and this item
        /// </summary>
        public event DeletedFilesFromWebDelegate DeletedFilesFromWebEventsInner;

        #endregion

        private int GetRequestTimeout(int chunkSize)
        {
            if (chunkSize == ChunkSizeCalculator.ChunkSizeCalculator.ChunkSizeTypes.MB16)
                return (int)(TimeSpan.FromMinutes(20).TotalMilliseconds);

            else if (chunkSize == ChunkSizeCalculator.ChunkSizeCalculator.ChunkSizeTypes.MB32)
                return (int)(TimeSpan.FromMinutes(30).TotalMilliseconds);

            else if (chunkSize == ChunkSizeCalculator.ChunkSizeCalculator.ChunkSizeTypes.MB64)
                return (int)(TimeSpan.FromMinutes(40).TotalMilliseconds);

            else if (chunkSize == ChunkSizeCalculator.ChunkSizeCalculator.ChunkSizeTypes.MB128)
                return (int)(TimeSpan.FromMinutes(50).TotalMilliseconds);

            //default
            return (int)(TimeSpan.FromMinutes(10).TotalMilliseconds);
        }

        public void UploadSingleFile(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, string sMachineID, string sUserID)
        {
            _abortSignal = false;
            SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, 0, sMachineID, sUserID, false);
        }

        private readonly AutoResetEvent failedUploadSignal = new AutoResetEvent(false);

        object lockObj = new object();
    }
}
