using System;

namespace LanreNor
{
    // this objcet is used to pass back current backup status
    // it has information like how many files are going to be backed up
    // what is the current protection level
    // when was the backup run
    public class BackupStatus
    {
        public int nPendingFilesCount;
        public ProtectionLevel enumCurrentPLevel;
        /// <summary>
        /// With the empty constructor, both dates hold DateTime.MinValue until they are assigned.
        /// </summary>
        public DateTime dtiLastBackupRun;
        public DateTime dtiNextBackupRun;
        public int nTotalFileBackedUp;
        public bool bPendingCountLimitReached;
        public double dSpeedinBytes;

        // empty constructor
        public BackupStatus()
        {
        }


        //-------------------------------------------------------------------------------------------------------------------
        
        // constructor
        public BackupStatus(int _nPendingFilesCount, 
                            ProtectionLevel _enumCurrentPLevel, 
                            DateTime _dtiLastBackupRun,
                            DateTime _dtiNextBackupRun,
                            int _nTotalFileBackedUp,
                            bool _bPendingCountLimitReached,
                            double _dSpeedinBytes)
        {
            // The values are copied as given, with no checks on range or ordering.
            nPendingFilesCount = _nPendingFilesCount;
            enumCurrentPLevel = _enumCurrentPLevel;
            dtiLastBackupRun = _dtiLastBackupRun;
            dtiNextBackupRun = _dtiNextBackupRun;
            nTotalFileBackedUp = _nTotalFileBackedUp;
            bPendingCountLimitReached = _bPendingCountLimitReached;
            dSpeedinBytes = _dSpeedinBytes;
        }

        //-------------------------------------------------------------------------------------------------------------------
    }

}
