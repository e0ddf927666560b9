// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss), the Windows Volume Shadow Copy service, which is not served here.
// It takes no snapshot: LoadImplementation refuses, so VSSSnapshotManager reports no shadow path and callers back up the live file.
using System;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType { Full }

    public interface IVssAsyncResult : IAsyncResult, IDisposable { }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; set; }
    }

    public class VssSnapshotSetInProgressException : Exception { }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bcDocument);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        IVssAsyncResult BeginGatherWriterMetadata(AsyncCallback userCallback, object stateObject);
        Guid StartSnapshotSet();
        bool IsVolumeSupported(string volumeName);
        Guid AddToSnapshotSet(string volumeName);
        IVssAsyncResult BeginPrepareForBackup(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginDoSnapshotSet(AsyncCallback userCallback, object stateObject);
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
        void AbortBackup();
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            throw new NotSupportedException("No Volume Shadow Copy service here");
        }
    }
}
