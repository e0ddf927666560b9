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
        Hybrid
    }
}
