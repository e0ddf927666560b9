using System;
using System.IO;
using System.Text;

namespace JalteTra
{
    // The outcome a log line reports; every name the parts use.
    public enum LogActionStatus
    {
        ACTION_STATUS_INIT, Begin, Booking, Complete, Completed, DEBUG, Debug, ERROR,
        End, Error, FAIL, FAILED, Fail, Faild, Failed, Failure,
        Fine, General, Info, Information, LOG_FINE, LOG_INFO, LOG_STATUS_INFO, Neutral,
        None, OK, Opening, Others, Progress, R_FAILURE, Start, StartAction,
        StatusOk, Succeeded, Success, Successful, Sucess, Trace, Warning, eApplicationUpdate,
        error, head
    }

    // The kind of action a log line reports; every name the parts use.
    public enum LogActionType
    {
        All, Application, ApplicationDataFile, BACKUP, Backup, BackupFile, BackupRestore, BeginSending,
        Both, COMMUNICATION_INFO, CSStart, CacheProccessing, CheckDedupe, ConsoleWrite, Crash, DataRetrieval,
        Debug, Default, Detect, DevOps, ERROR, EXCEPTION, Error, Ex,
        Exception, F_LOGTODEBUG, F_LOGTOFILE, Failed, FailureAudit, File, FileAccess, FileDelete,
        FileException, FileOnline, FileOperation, FileUpload, FileWrite, Folder, GUI, General,
        GeneralError, HybridBackup, IGNORE, INFO, INTERNAL, Ignore, Info, Information,
        InformationEvent, Informational, LOG_ERROR, LOG_FINE, LOG_LOCAL, LOG_NONE, LOG_ONLINE, LOG_TYPE_EVENT,
        LOG_TYPE_INFORMATION, LOG_WARNING, Load, LogTypeDebug, LogTypeError, LogTypeFatal, Manager, Message,
        Method, NETWORK_REQ, None, NotSpecified, ONLINE, ONLINE_OPERATION, Off, On,
        Operations, Other, OtherDetailed, OtherTask, PROCESS_PATHS, Process, R, REPORT_EVENT,
        ReLogin, Read, ReportBugOrThrowException, Restore, Resume, SYNC, Save, SignatureGeneration,
        Socket, Start, StateChange, SysSpecs, TracingEvent, UPDATE, UnHandledException, UploadReport,
        Warning, WindowsException, Wlogger, WriteException, WriteFile, eInformation, failed, general,
        internal_app, manager, success
    }

    public class LogSettings
    {
        public bool LoggingEnabled;
        public LogActionType MinLogLevel;
        public string FilePath;
        public bool MultiInstance;
        public bool bIsServerLog;
        public bool bForceFlush;

        public LogSettings()
        {
        }

        public LogSettings(bool loggingEnabled, LogActionType minLogLevel, string filePath, bool multiInstance, bool isServerLog, bool forceFlush)
        {
            LoggingEnabled = loggingEnabled;
            MinLogLevel = minLogLevel;
            FilePath = filePath;
            MultiInstance = multiInstance;
            bIsServerLog = isServerLog;
            bForceFlush = forceFlush;
        }
    }

    // Appends timestamped lines to the settings' file while logging is enabled.
    public class Logger
    {
        public LogSettings _settings;
        private readonly string _name;
        private static readonly object _fileLock = new object();

        public Logger(string name, LogSettings settings)
        {
            _name = name;
            _settings = settings ?? new LogSettings();
        }

        public void LogToFile(string message)
        {
            LogToFile(message, LogActionStatus.Information, LogActionType.Information);
        }

        public void LogToFile(string message, LogActionStatus status)
        {
            LogToFile(message, status, LogActionType.Information);
        }

        public void LogToFile(string message, LogActionStatus status, LogActionType type)
        {
            Write(status + "\t" + type + "\t" + message);
        }

        public void LogToFile(string message, LogActionType type, LogActionStatus status)
        {
            LogToFile(message, status, type);
        }

        public void LogError(string message)
        {
            LogToFile(message, LogActionStatus.Error, LogActionType.Error);
        }

        public void LogException(string message)
        {
            LogToFile(message, LogActionStatus.Error, LogActionType.Exception);
        }

        public void LogException(string message, Exception ex)
        {
            LogException(ex == null ? message : message + " " + ex);
        }

        private void Write(string line)
        {
            if (_settings == null || !_settings.LoggingEnabled || string.IsNullOrEmpty(_settings.FilePath))
                return;
            lock (_fileLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(_settings.FilePath));
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.AppendAllText(_settings.FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + _name + "\t" + line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
