using System;
using System.IO;

namespace Dalvonia.BackupManager
{
    [Serializable]
    public class BackupItem
    {
        public FileSystemInfo fsiFile;
        public BackupItemStatus enumFileStatus;

        public BackupItem()
        {
        }

        public BackupItem(
            FileSystemInfo _fsiFile,
            BackupItemStatus _enumFileStatus
            )
        {
            fsiFile = _fsiFile;
            enumFileStatus = _enumFileStatus;
        }
    }

    public class SkippedItems
    {
        public BackupItem Item;
        public PendingReason Reason;

        public SkippedItems()
        {

        }

        public SkippedItems(BackupItem item, PendingReason reason)
        {
            Item = item;
            Reason = reason;
        }
    }
}
