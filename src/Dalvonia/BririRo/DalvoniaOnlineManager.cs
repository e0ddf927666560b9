/*
 * Holds the state of an online transfer manager that derives from SharedEvents. That state
 * includes the files queued for upload, download, delete, rename, removal and de-duplication
 * checks, the events and semaphores that coordinate worker threads, the counters for speed and
 * progress, and the overridden events that report progress, completion and errors. The constructor
 * sets up one logger shared by every instance. It creates that logger only on the first
 * construction; later constructions only refresh its enabled flag. It then reads the minimum size
 * for speed calculation from configuration and keeps 2 MB when that value can't be read or
 * converted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LanreNor;
using System.IO;
using System.Net.Sockets;
using System.Timers;
using Dalvonia;
using OnlineHandlerBase = Timeline.Online.OnlineHandlerBase;
using JalteTra;
using Timeline.Online;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.Serialization;
using System.Collections;


namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        private const int SpeedSamplePopulationLimit = 50;
        private const double SpeedFactor = 2;
        #region Private Variables
        private Settings _Settings;
        long TotalUploadedSize = 0;
        long TotalDownloadedSize = 0;
        public OnlineGlobalSettings oSettings;
        public Mutex ActionsLoaded;
        private bool _actionsReleased = false;
        public int iActionPending = 0;        
        private List<OnlineFile> lstFilesToBeUploaded;
        private List<OnlineFile> lstFilesToBeDownloiadedFromLink;
        private List<OnlineFile> lstFilesToBeDeleted;
        private Dictionary<string, string> lstFilesToBeRenamed;
        private List<string> lstFilesToBeRemoved;
        private List<OnlineFile> lstFilesToBeCheckedForDeDuplication;
        private Dictionary<string, OnlineFile> DicFilesLessThanMaxSize;
        private List<string> lstDeletedFilesNames;
        private string[] sArrDirectoryListSettings;
        private string sMetaFunctiontXML;
        private string sCreateUserClientXML;
        public Dictionary<string, OnlineFile> lstActionFiles;
        private Semaphore oUploadSemaphore;
        /// <summary>
        /// These auto-reset events start unsignalled. Each Set releases exactly one waiting thread
        /// and then resets itself; if no thread is waiting, the event stays set until the next Wait
        /// consumes it. One Set therefore never wakes several waiters.
        /// </summary>
        private readonly AutoResetEvent DownloadSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent UploadSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent UploadOperationCompletedSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent DownloadOperationCompletedSignal = new AutoResetEvent(false);
        /// <summary>
        /// This manual-reset event starts signalled, so waits on it pass straight through until
        /// Reset is called. After a Reset every waiter blocks, and the next Set releases all of
        /// them together.
        /// </summary>
        public readonly ManualResetEvent ResumeSignal = new ManualResetEvent(true);
        private OnlineAction enumCurrentAction = new OnlineAction();
        private Semaphore oDeleteSemaphore;
        private Semaphore oDownLoadSemaphore;
        private OnlineHandlerBase onlineObject;
        /// <summary>
        /// Volatile makes each read see the latest write from any thread instead of a cached value.
        /// It doesn't make a check followed by an update atomic; that still needs one of the lock
        /// objects.
        /// </summary>
        private volatile bool bOperationAborted = false;
        private object oLockObject = new object();
        string sUploadQueriesSeperator = "<|AlriNix|>";
        private string sUploadProgressedFilePath = String.Empty;
        private string sDownloadProgressedFilePath = String.Empty;
        private object oDownloadProgressLock = new object();
        private object oUploadProgressLock = new object();
        private bool bUploadResumed = false;
        private bool bDownloadResumed = false;
        private object UploadAppend = new object();
        private volatile bool bOperationPaused;
        private volatile bool bUploadAppended = false;
        private volatile bool bDownloadAppended = false;
        private int nOriginalUploadedCount = 0;
        private int nOriginalDownloadCount = 0;
        private volatile bool bWorkingListCompleted = false;
        private volatile bool bFilesCollectionFinish = false;
        private volatile bool bSemaphoreWaiting = true;
        private object TDBzScanningLock = new object();
        private object GSXMLzScanningLock = new object();
        private System.Timers.Timer oConnectionResumeTimer;
        private System.Timers.Timer oInvalidSessionResumeTimer;
        private volatile bool IsTimeLinePause = false;
        private List<Thread> oCurrentlyRunnigActionThreads = new List<Thread>();
        private List<string> lstUploadTempDirPaths = new List<string>();
        private volatile bool bBackupPaused = false;
       
        #endregion

        #region Speed Variables
        private long _byteCount;
        private long _start;
        private DateTime _lastUpdate = new DateTime(0).ToUniversalTime();
        /// <summary>
        /// The 10 passed to each queue is only its initial capacity, not a limit: enqueuing an
        /// eleventh value grows the queue rather than dropping the oldest.
        /// </summary>
        private Queue<double> qUploadTimes = new Queue<double>(10);
        private Queue<double> qDownloadTimes = new Queue<double>(10);

        private Dictionary<string, ProgressInfo> _uploadProgressTable = new Dictionary<string, ProgressInfo>();
        private Dictionary<string, ProgressInfo> _DownloadProgressTable = new Dictionary<string, ProgressInfo>();

        #endregion

        #region Download Speed Variables
        private DateTime dtiDownloadStartTime = DateTime.Now;
        private double dLastBytesSent = 0;
        private double dLastBytesRecived = 0;
        #endregion

        #region Logging Variables

        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, that is 1 MB.
        /// </summary>
        private int nCompressionBufferSize = 1024 * 1024;
        public string sGUID = String.Empty;
        public int nID;
        /// <summary>
        /// Static and volatile, so all instances share one logger and every thread sees the
        /// reference as soon as the constructor assigns it.
        /// </summary>
        public volatile static Logger ologger;
        /// <summary>
        /// Static as well, and replaced by a new LogSettings on every construction. An existing
        /// logger keeps the settings object it was built with, so this field can differ from what
        /// that logger actually uses.
        /// </summary>
        public static LogSettings logSettings;

        #endregion

        #region Delete Variables

        private OnlineHandlerBase onlineObjectDelete;
        private volatile bool bIsDeletecAction = false;

        #endregion

        #region Rename Variables
        private OnlineHandlerBase onlineObjecRename;
        private volatile bool bIsRenameAction = false;
        #endregion

        #region Remove Variables
        private OnlineHandlerBase onlineObjecRemove;
        private volatile bool bIsRemoveAction = false;

        public Dictionary<string, string> DicRemoteSyncRequests = new Dictionary<string, string>();  
        #endregion        

        #region RemoteSync Variables
        private volatile bool bIsRemoteSyncAction = false;
        private OnlineHandlerBase onlineObjectRemotyeSync;
        private volatile bool bIsRemoteSyncRunnig = false;       
        #endregion

        #region Dedup Variables
        private volatile bool bIsDeDupAction = false;
        private OnlineHandlerBase onlineObjectCheckDup;
        private string sCheckDeDupTempDirPath = string.Empty;
        private AutoResetEvent oDownloadFromLinkComplete = new AutoResetEvent(false);
        private volatile bool bIsDownloadFromLinkAction = false;
        private bool bSetSettingCalled = false;
        
        #endregion

        private int nMaxRecursiveCall = 3;

        public Thread oCheckDeDupThread = null;

        public Thread oDownloadFromLinkThread = null;

        private volatile bool bIsCheckDeDupMainInstance = false;

        public Object oSerialzerLock = new Object();

        private int nSkipIfBusyMessagesCount = 0;

        private bool bIsInternalException = false;

        private int nInternalExceptionRetryCount = 0;

        private string sLastInternalExceptionMessage = String.Empty;

        private List<double> speedList = new List<double>();

        private NetworkIdentifier _identefier = new NetworkIdentifier();

        private long actualTotalUpload;

        private long actualDownloaded;

        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes. The constructor overwrites this default with the
        /// configured value.
        /// </summary>
        private long MinimumSpeedCalcSize = 2 * 1024 * 1024;

        private volatile bool bOnlineErrorOccured;

        private object ThrottleLock = new object();

        public DalvoniaOnlineManager()
        {       
          // Without this lock, two instances built at once could both find ologger null and each
          // create a logger, and their writes to the static logSettings would interleave.
          lock(LogCreationLock)
            {
                logSettings = new LogSettings();
                #region Create & set logger settings

                _Settings = Settings.GetInstance();

                logSettings.MinLogLevel = LogActionType.Warning;

                    logSettings.FilePath = Path.Combine(_Settings._DalvoniaPaths.LogsFolder, Settings.GetOnlineLogFileName());
                    logSettings.MultiInstance = true;
                    logSettings.bIsServerLog = true;
                    logSettings.bForceFlush = true;

                    logSettings.LoggingEnabled = Dalvonia.Settings.GetInstance()._Configurations.EnableLog;
                    // When a logger already exists, only its LoggingEnabled flag follows the
                    // current configuration. Its file path and other options stay as first
                    // created.
                    if (ologger != null)
                    {
                        ologger._settings.LoggingEnabled = Dalvonia.Settings.GetInstance()._Configurations.EnableLog;
                    }

                    if (ologger == null)
                    {
                        // The new logger is also handed to OnlineHandlerBase.oLogger, so the
                        // handler objects write to the same log as this manager.
                        ologger = new Logger("OnlineManager", logSettings);
                        Timeline.Online.OnlineHandlerBase.oLogger = ologger;
                        ologger.LogToFile("Log Init");

                        // These environment details are written once per process, only when the
                        // shared logger is first created.
                        ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
                        ologger.LogToFile("Machine Name: " + Environment.MachineName);
                        ologger.LogToFile("Processor Count: " + Environment.ProcessorCount);
                        ologger.LogToFile("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
                        ologger.LogToFile("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
                    }
                #endregion
            }
            // Only lstActionFiles gets a value here; the other file lists and the semaphores stay
            // null until something assigns them.
            lstActionFiles = new Dictionary<string, OnlineFile>();           
            // An example: a configured value of "4194304" sets the threshold to 4 MB.
            try
            {
                // Any exception from the lookup or from Convert.ToInt64 falls through to the
                // catch, which restores the same 2 MB as the field initializer.
                MinimumSpeedCalcSize =
                    Convert.ToInt64(Dalvonia.Settings.GetInstance().GetValue("AppConfig:MinimumUploadSizeForSpeedCalc", Dalvonia.Settings.SettingsType.XML));
            }
            catch (Exception)
            {
                MinimumSpeedCalcSize = 2 * 1024 * 1024;
            }
        }
        /// <summary>
        /// These are field-like overrides of the SharedEvents events. Handlers attached through a
        /// SharedEvents reference go through the overridden accessors, so they are stored in this
        /// class's own delegate fields.
        /// </summary>
        public override event FileProgressDelegate DownloadProgress;

        public override event ProgressCompleteDelegate DownloadComplete;
        public override event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public override event FileProgressDelegate UploadProgress;

        public override event MultiFilesCompleteDelegate UploadMultiFilesComplete;

        public override event ProgressCompleteDelegate UploadComplete;

        public override event ErrorDelegate ErrorOccurred;
        
        public override event ReportSpeedDelegate ReportSpeedEvent;
         public override event DownloadAbortedDelegate DownloadAborted;
        public override event userInfoCompleteDelegate userInfoComplete;
        public override event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public override event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;

        /// <summary>
        /// The de-duplication queue event and the web deleted-files event below are overridden in
        /// the same way. Their handlers are kept only on this instance.
        /// </summary>
        public override event CheckDeDpQueComplete CheckDeDupQueCompleteEvent;
        public override event WebDeletedFilesComplete WebDeletedFilesCompleteEvent;
    }
}
