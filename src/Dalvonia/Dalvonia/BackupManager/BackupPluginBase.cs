using System.Collections.Generic;
using System.Threading;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    // What the engine's two plugins (FilesHashGenerator, FileCompressor) share, as FilesCopier has it: the events,
    // the thumbnail hashes, pause, resume and abort of the file in hand.
    abstract class BackupPluginBase
    {
        protected volatile bool bOperationPaused = false;
        protected string sSourceFilePath;
        protected string sSmallThumbnailHash = string.Empty;
        protected string sLargeThumbnailHash = string.Empty;
        protected Dictionary<FilesExtensionsTypes, FilesExtensions> _DicFilesExtensionsTypes;

        public string SmallThumbnailHash { get { return sSmallThumbnailHash; } set { sSmallThumbnailHash = value; } }
        public string LargeThumbnailHash { get { return sLargeThumbnailHash; } set { sLargeThumbnailHash = value; } }
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set { _DicFilesExtensionsTypes = value; } }

        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        protected void vReportProgress(string sFileName, double dPercentage)
        {
            if (ReportedProgressEvent != null)
                ReportedProgressEvent(sFileName, dPercentage, 100);
        }

        protected void vReportCompleted(string sFileName, LanreNor.DalvoniaErrorCodes enumResultErrorCode, bool bIsBlockLevelFile = false)
        {
            FileProcessingCompletedEvent(sFileName, enumResultErrorCode, bIsBlockLevelFile);
        }

        protected void vReportError(LanreNor.DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BakupPluginErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        public void vPause()
        {
            bOperationPaused = true;
        }

        public void vResume()
        {
            bOperationPaused = false;
        }

        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode) return;
            Thread.Sleep(75);
        }

        public void vAbortFile(string sFilePath)
        {
            if (sSourceFilePath != null && sSourceFilePath.ToLower() == sFilePath.ToLower())
            {
                bOperationPaused = true;
            }
        }
    }
}
