namespace Dalvonia
{
    public class ProgressInfo
    {
        public enum ProgressType
        {
            ProgressNone = -1,
            ProgressDownload = 0,
            ProgrssCopy = 1,
            ProgressDelta = 2
        };  

        public string fileName = string.Empty;
        public ulong TotalFileSizeBytes;
        public ulong ProgressSizeBytes;
        public ulong fileId;
        public ulong DownloadSpeed;  
        public ProgressType type = ProgressType.ProgressNone;
        public long Count;
        public bool bComplete;
        public bool bSuccess;
        public bool bForceRefresh;
        public bool bIsChunks;
    }
}
