/*
 * Names the stages a backup reports; the last seven members are aliases, so BackingUp, UPLOADING
 * and UploadFile all equal Uploading.
 */
namespace LanreNor
{
    public enum BackupProgressState
    {
        Preparing,
        Copying,
        Uploading,
        Verifying,
        Downloading,
        WaitingForNextScheduleToRun,
        PreparingBackup,
        Scanning,
        Hybrid,
        Uploaded,
        IN_PROGRESS,
        Backup,
        Initilaized = Preparing,
        CreatingList = Scanning,
        TransferFile = Copying,
        HybridBackup = Hybrid,
        UploadFile = Uploading,
        UPLOADING = Uploading,
        BackingUp = Uploading
    }
}
