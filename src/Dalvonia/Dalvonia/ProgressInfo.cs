/*
 * Holds one progress report for a file transfer: the file, its size and the bytes done so far, the
 * speed, the kind of operation and the completion flags.
 */
namespace Dalvonia
{
    public class ProgressInfo
    {
        /// <summary>
        /// Several names share one value, so Download, download and PROGRESS_DOWNLOADED all equal
        /// 0.
        /// </summary>
        public enum ProgressType
        {
            ProgressNone = -1,
            ProgressDownload = 0,
            ProgrssCopy = 1,
            ProgressDelta = 2,
            download = ProgressDownload,
            Download = ProgressDownload,
            PROGRESS_DOWNLOADED = ProgressDownload,
            copyData = ProgrssCopy,
            PROGRESS_COPIED = ProgrssCopy,
            localXdelta = ProgressDelta,
            PROGRESS_DATRESTORED = ProgressDelta,
            PROGRESS_NONE = ProgressNone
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
