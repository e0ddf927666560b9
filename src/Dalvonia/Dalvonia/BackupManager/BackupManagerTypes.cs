/*
 * Enumerations and one struct shared by the backup code. They cover control actions, manager
 * states, item status and kind, why a file is still pending, and the scan mode. FileIndexInfo
 * pairs a lowPath string with its PendingReason.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32.TaskScheduler;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using DordeLix;
using LanreNor;
using System.Resources;
using Dalvonia.xDeltaManager;

namespace Dalvonia
{
    public enum ActionType { Start = 0, Pause, Resume, Abort}
    public enum BackupManagerStatus {Running = 0, Paused, Aborted, WaitingFOrNextSchedule, Scanning, SoftAborted }
}

namespace Dalvonia.BackupManager
{
    public enum BackupItemStatus { Processed = 0, NotProcessed }

    public enum ItemType { TypeFile, TypeFolder }
    public enum PendingReason {NotBackedUp, FailedCopy, FailedUpload, RetryVSS }

    public struct FileIndexInfo
    {
        public string lowPath;
        public PendingReason reason;
    }

    public enum ScanType { Reset = 0, Continue, None }
}
