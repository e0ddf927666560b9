/*
 * Defines the per-file record used in files reports, its outcome and storage enums, and a comparer
 * that sorts records newest first.
 */
using System.Collections.Generic;
using System;

namespace Dalvonia
{
    public class FilesReportHelper
    {
        #region ReportFileInfo

        public enum FileState
        {
            Success,
            Fail_Locked,
            Fail_Copy,
            Fail_Upload,
        }

        public enum StorageType
        {
            Instant,
            Cold
        }

        public struct ReportFileInfo
        {
            public string FilePath { get; set; }
            public DateTime BackupDate { get; set; }
            public FileState State { get; set; }
            public StorageType StoreType { get; set; }
        }

        public class ReportFileInfoDateDescendingComparer : IComparer<ReportFileInfo>
        {
            public int Compare(ReportFileInfo X, ReportFileInfo Y)
            {
                // Negating CompareTo reverses the order: when X is later than Y, the result is
                // negative, so X sorts first.
                return (X.BackupDate.CompareTo(Y.BackupDate) * -1);
            }
        }

        #endregion
    }
}
