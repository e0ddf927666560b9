/*
 * Holds one backup or restore status event with totals, run figures and pending count. The getters
 * clamp negative values to 0 and report run figures only for event types that end a run.
 */
using System;

namespace Dalvonia
{
    public class StatusReport
    {
        public enum ReportType
        {
            Undefined = -1,
            BackupStarted,
            BackupStopped,
            BackupPaused,
            BackupResumed,
            RestoreStarted,
            RestoreCompleted,
            ThrottlingStarted,
            ThrottlingEnded
        }

        public ReportType Type { get; set; }
        public DateTime ReportDateUTC { get; set; }
        /// <summary>
        /// Read live on every access, not stored with the report.
        /// </summary>
        public TimeZone TimeZone
        {
            get
            {
                return TimeZone.CurrentTimeZone;
            }
        }
 
        public long TotalBackupSize { get; set; }
        public long TotalBackupCount { get; set; }

        long _backupRunSize;
        public long JobRunSize
        {
            get
            {
                // Run figures exist only once a run has stopped, paused or finished restoring. For
                // example, a size of 500 on a BackupStarted report reads as 0, and −3 on
                // BackupStopped also reads as 0.
                if (Type == ReportType.BackupStopped 
                    || Type == ReportType.BackupPaused
                    || Type == ReportType.RestoreCompleted)
                {
                    return (_backupRunSize >= 0) ? _backupRunSize : 0;
                }

                return 0;
            }
            set
            {
                _backupRunSize = value;
            }
        }

        long _backupRunCount;
        public long JobRunCount
        {
            get
            {
                if (Type == ReportType.BackupStopped
                    || Type == ReportType.BackupPaused
                    || Type == ReportType.RestoreCompleted)
                {
                    return (_backupRunCount >= 0) ? _backupRunCount : 0;
                }

                return 0;
            }
            set
            {
                _backupRunCount = value;
            }

        }

        long _pendingCount;
        public long PendingCount
        {
            get
            {
                // A negative stored value reads as 0.
                return (_pendingCount >= 0) ? _pendingCount : 0;
            }
            set
            {
                _pendingCount = value;
            }
        }

        public StatusReport() 
        {
            Type = ReportType.Undefined;
            // Stamped at construction, not when the report is sent.
            ReportDateUTC = DateTime.UtcNow;
            JobRunCount = 0;
            JobRunSize = 0;
            PendingCount = 0;            
        }
    }
}
