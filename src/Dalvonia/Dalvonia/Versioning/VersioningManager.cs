using System;
using System.Collections.Generic;
using System.IO;
using LanreNor;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia.Versioning
{
    // The versioning database's common part: the snapshot of the last backup and the counters the scan keeps.
    public abstract class VersioningManager
    {
        public delegate void LoadCounterDelegate(int nLoadedCount);
        public virtual event LoadCounterDelegate LoadCounterEvent;

        // path hash -> what was backed up (kept up to date while backing up)
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>();
        // path hash -> what the previous backup held; a scan consumes what it still finds, the rest was deleted or renamed
        public Dictionary<ulong, VersioningInfo> m_dicBackedUpSnapshotPrev = new Dictionary<ulong, VersioningInfo>();
        public Dictionary<string, DateTime> DicManuallyWatchedFiles = new Dictionary<string, DateTime>();
        public Dictionary<string, BackupInterval> DicSpecialRulesExetinsions = new Dictionary<string, BackupInterval>();
        public int nModifedFilesCount;
        public int nCreatedFilesCount;
        public bool bIsDBFileExists;

        public abstract void vTerminateDBVersioningManager();
        public abstract void ForceUpdateManualWatchEntry(string filePath);
        public abstract bool AddItem(string sFullItemPath, DateTime ModDate, long ulItemSize, long fileFlags);
        public abstract bool IsBackupNeeded(string sFullItemPath);
        public abstract bool IsBackupNeeded(ref FileInfo fi);
        public abstract bool SerializeInto(string sFileName);
        public abstract bool DeserializeFrom(string sFileName);
        public abstract bool StopProcessing();
        public abstract void WaitTillProcessingFinish();
        public abstract List<DeletedFile> GetDeletedItems();
        public abstract List<DeletedFile> HandleDeletedItems();
        public abstract void HandleRenamedItems(List<RenamedPath> lsRenamedFiles);
        public abstract void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename = false);
        public abstract void RemoveMultiItems(List<string> Paths);
        public abstract DeletedFile HandleDeletedItems(string sPath, bool bRemove = false);
        public abstract bool bBackupManuallyWatchedFile(FileInfo oFileInfo);
        public abstract int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfo> result);

        public void ConsumeItem(string sFullItemPath)
        {
            ulong ulPathHash = HashGenerator.sComputeHashForString(sFullItemPath);
            lock (m_dicBackedUpSnapshotPrev)
            {
                m_dicBackedUpSnapshotPrev.Remove(ulPathHash);
            }
        }
    }
}
