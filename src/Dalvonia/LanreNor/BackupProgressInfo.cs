/*
 * Holds one progress snapshot for a backup run, filled through the parameterised constructor or by
 * setting the public fields. sGenerateProgressString turns the snapshot into a display line whose
 * wording is chosen by enumProgressState. Only the file name, percentage and file count are
 * inserted into the text.
 */
using System.Linq;

namespace LanreNor
{
    // this object is passed back from cbt progress event handler, it has complete information about the
    // progress, including associated file name and what phase is it in
    public class BackupProgressInfo
    {
        public string sFullFileName;
        public string sFileName;
        public double dFileProgressPercentage;
        public int nFilesCount;
        /// <summary>
        /// Selects which text template sGenerateProgressString uses.
        /// </summary>
        public BackupProgressState enumProgressState;

        /// <summary>
        /// Neither constructor sets these flags, so they stay false unless assigned directly.
        /// </summary>
        public bool bIsXDeltaProgress;
        public bool bIsVssProgress;

        // empty constructor
        public BackupProgressInfo()
        {
        }

        //-------------------------------------------------------------------------------------------------------------------

        public BackupProgressInfo(string _sFullFileName, string _sFileName, double _dFileProgressPercentage, BackupProgressState _enumProgressState, int _nFilesCount)
        {
            sFullFileName = _sFullFileName;
            sFileName = _sFileName;
            dFileProgressPercentage = _dFileProgressPercentage;
            enumProgressState = _enumProgressState;
            nFilesCount = _nFilesCount;
        }

        //-------------------------------------------------------------------------------------------------------------------

        public string sGenerateProgressString()
        {
            string sProgress = string.Empty;
            switch (enumProgressState)
            {
                case BackupProgressState.Preparing:
                    // The "#.0" format keeps one decimal place and drops a leading zero: 45.26
                    // shows as "45.3" and 0.5 as ".5".
                    sProgress = string.Format(" Preparing : {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    break;
                case BackupProgressState.Copying:
                    sProgress = string.Format(" Copying: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    break;
                case BackupProgressState.Uploading:
                    // Only a count of exactly 1 uses the short form. Otherwise the whole count is
                    // printed, so 3 gives "and other 3 files".
                    if (nFilesCount == 1)
                        sProgress = string.Format(" Uploading: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    else
                        sProgress = string.Format(" Uploading: {0} and other {1} files ... {2} % ", sFileName, nFilesCount, dFileProgressPercentage.ToString("#.0"));
                    break;
                case BackupProgressState.WaitingForNextScheduleToRun:
                    sProgress = "Waiting for next schedule to Run ... ";
                    break;
                case BackupProgressState.PreparingBackup:
                    sProgress = "Preparing ... ";
                    break;
                // Any other state leaves the result as an empty string.
                default:
                    break;
            }
            return sProgress;
        }

        //-------------------------------------------------------------------------------------------------------------------
    }
}
