/*
 * Handles the end of the backup background worker and checks that block-level files still match
 * the cold-storage rules. On completion, any error is logged and raised as an event before the
 * completion flag is set. Verification loads the block-level versioning records, builds one
 * validator and checks each record against it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using Dalvonia.CommonTypes;
using DordeLix;
using LanreNor;
using JalteTra;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        private void OnBackupManager_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // If the error has no inner exception, a placeholder exception is passed so the
                // logger never receives null.
                CoreStaticMembers.ologger.LogException("Error running backup: " + e.Error.Message + "\n" + e.Error.StackTrace, e.Error.InnerException ?? new Exception("No Exception found"));
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.eBackupAgent_Terminated, e.Error.Message);
            }
            // This is set after failed runs as well, so completion is signalled either way.
            bBackupManagerCompleted = true;
            CoreStaticMembers.ologger.LogToFile("**************** Consumed   **************** ::: " + nConsumedFilesCount, LogActionStatus.eApplicationUpdate, LogActionType.eInformation);
        }
        /**
         * this function verify if block level files are still the correct storage mode
         * as a file should be in cold storage
         */
        public void VerifyBlockLevelFilesStorage()
        {
            Dictionary<UInt64, VersioningInfo> blockLevelFiles = new Dictionary<UInt64, VersioningInfo>();

            CoreStaticMembers.oVersioningManager.GetBlockLevelFiles(out blockLevelFiles);

            // One validator is built here and shared by every record's check.
            ColdStorageValidator coldVal = new ColdStorageValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);

            foreach (var v in blockLevelFiles)
            {
                VerifyBlockLevelSingleFileStorage(v.Value, coldVal);
            }
        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfo info, ColdStorageValidator coldVal)
        {
            // Masking with the ColdStorage bit makes this true only when that bit is set in the
            // stored flags.
            bool binColdStorage = (info.m_flags & (long)FileFlags.FlagsNumbers.ColdStorage) == (long)FileFlags.FlagsNumbers.ColdStorage;
            // A null validator counts as the file not being in cold storage now.
            bool bcoldStorageNow = coldVal != null && coldVal.IsColdStorageFile(info.m_sItemFullPath);
            bool bshouldCold = Settings.ValidateColdStorageitem(bcoldStorageNow);

            if (binColdStorage != bshouldCold)
            {
                // Records flagged RSyncDelta lose their rsync signature file. All others lose
                // their xdelta base file.
                string sFileToDelete = (info.m_flags & (long)FileFlags.FlagsNumbers.RSyncDelta) == (long)FileFlags.FlagsNumbers.RSyncDelta ? Dalvonia.DeltaManagers.RSyncManager.GetSignatureFilePath(info.m_sItemFullPath) : xdeltaManager.GetBaseFilePath(info.m_sItemFullPath);
                File.Delete(sFileToDelete);
            }
        }
       
    }
}
