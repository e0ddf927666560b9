/*
 * Frees space in the hybrid backup folder before a file is copied there, and maps a source file
 * path to its location inside that folder. PurgeHybridBackup runs under PurgeLock and enforces a
 * minimum gap between purges. It reads file records from the static _hybridDB in key order, then
 * deletes each file and its record until free space and the size cap leave room for the incoming
 * file. Each record's on-disk location comes from GetHybridPath, so the purge and the copy must
 * agree on folder layout and suffixes. The rest declares enums, delegate types and the shared
 * database manager field.
 */
using System;
using System.Collections.Generic;
using LanreNor;
using Dalvonia.CommonTypes;

using System.IO;

using WinThreading = System.Threading;
using Dalvonia.HybridBackup;
using System.Windows.Forms;
using System.Net.NetworkInformation;

using System.Security.Cryptography;
using System.Runtime;


namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region Hybrid Backup

        public enum AccessMode {Read = 0,Write = 1, ReadWrite = 2 }		
        /// <summary>
        /// These static fields are shared by every BackupManager instance in the process.
        /// </summary>
        private static int nMaxEntriesSize = 2000;
        private static DateTime lastReIndexProgressSent = DateTime.MinValue;
        /// <summary>
        /// Returns true when a file of currentFileSize bytes may go into hybrid backup, and false
        /// when it should be skipped. It also returns true early, with nothing purged and no space
        /// checked, when the DB file is missing, has no records, or reports a zero total size.
        /// </summary>
        private bool PurgeHybridBackup(UInt64 currentFileSize)
        {
            // Only one purge runs at a time. The DB reads, deletes, commits and the lastPurgeDate
            // update below happen as one unit under PurgeLock.
            lock(PurgeLock)
            {
                CoreStaticMembers.ologger.LogToFile(@"Starting Purge Check (--Enter--)");
                Settings oSettings = Settings.GetInstance();
                oSettings.LoadHybridConfig();

                // DateTime.MinValue means no purge has been recorded yet, so the interval check is
                // skipped entirely.
                if(oSettings.hybridConfig.lastPurgeDate != DateTime.MinValue)
                {
                    CoreStaticMembers.ologger.LogToFile(@"Last Purge Time: " + oSettings.hybridConfig.lastPurgeDate.ToShortDateString() + " " + oSettings.hybridConfig.lastPurgeDate.ToShortTimeString());
                      
                    // If the setting is missing or not a number, the gap stays 0 and a purge is
                    // allowed immediately. Convert.ToInt32 gives 0 for a null object, and a parse
                    // error is swallowed.
                    int minHoursBetweenPurges = 0;
                    try
                    {
                        minHoursBetweenPurges = Convert.ToInt32(oSettings.GetValue("Hybrid:MinimumHoursBetweenPurges", Settings.SettingsType.Default));
                    }
                    catch (Exception){}

                    // For example, a last purge at 10:00 with a 6-hour gap gives 16:00. A call at
                    // 15:59 returns false and the file is skipped.
                    DateTime nextPurge = oSettings.hybridConfig.lastPurgeDate.AddHours(minHoursBetweenPurges);
                    CoreStaticMembers.ologger.LogToFile(@"Next Time to Purge: " + nextPurge.ToShortDateString() + " " + nextPurge.ToShortTimeString());
                    if(DateTime.Now < nextPurge)
                    {
                        CoreStaticMembers.ologger.LogToFile(@"Purge has already taken place within the time limit, no purge will be done and the file will be skipped");
                        return false;
                    }
                }

                CoreStaticMembers.ologger.LogToFile(@"Loading Hybrid DB");
                // _hybridDB is static, so it is created once here and reused by later calls and by
                // other instances.
                if (_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile(@"Creating new DB Manager instance");
                    _hybridDB = new HybridDBManager(oSettings._DalvoniaPaths.HybridDBPath);
                }
                // A missing DB returns true, so the caller still takes the file without any space
                // check.
                if(!File.Exists(oSettings._DalvoniaPaths.HybridDBPath))
                {
                    CoreStaticMembers.ologger.LogError(@"Could not find the hybrid backup DB at the specified path: " + oSettings._DalvoniaPaths.HybridDBPath);
                    return true;
                }

                _hybridDB.ConnectDB();
                _hybridDB.CheckInitWriters();

                UInt64 totalHybridSize = 0;
                UInt64 totalPurgedFilesSize = 0;

                // Pending writes are committed before reading, so the records and total size
                // include recently added files.
                _hybridDB.ForceCommitTransactions(true);
                SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> filesInfo;
                // The SortedDictionary enumerates in ascending DateTime key order, so the loop
                // deletes entries starting from the smallest key.
                if(_hybridDB.ReadFileInfo(out filesInfo, out totalHybridSize))
                {
                    if (filesInfo == null || filesInfo.Count == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile(@"No records were found in hybrid DB, NOTHING TO PURGE");
                        return true;
                    }

                    if (totalHybridSize == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile(@"Total hybrid backup size = 0, NOTHING TO PURGE");
                        return true;
                    }

                    CoreStaticMembers.ologger.LogToFile(@"Checking drive space");

                    UInt64 totalDriveSize = 0;

                    string driveRoot = Directory.GetDirectoryRoot(oSettings._Configurations.HybridBackupFolder);
                    // DriveInfo does not accept UNC share paths, so for UNC folders the free space
                    // comes from Win32.GetFreeSpaceFromPath instead.
                    if(Win32.PathIsUNC(oSettings._Configurations.HybridBackupFolder))
                    {
                        CoreStaticMembers.ologger.LogToFile(@"Hybrid path is UNC");
                        try
                        {
                            totalDriveSize = Win32.GetFreeSpaceFromPath(oSettings._Configurations.HybridBackupFolder);
                        }
                        catch(Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException(@"Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(@"Drive Root: " + driveRoot + @" | Exception: " + ex.Message, ex);
                            return false;
                        }                      

                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile(@"Hybrid path is not UNC");
                        if (string.IsNullOrEmpty(driveRoot))
                        {
                            CoreStaticMembers.ologger.LogError(@"Could not determine hybrid drive root");
                            return false;
                        }

                        CoreStaticMembers.ologger.LogToFile(@"Checking available space for drive: " + driveRoot);
                        try
                        {
                            DriveInfo driveInfo = new DriveInfo(driveRoot);
                            // This holds the free bytes available to the current user. Sizes of
                            // deleted files are added to it during the loop.
                            totalDriveSize = (UInt64)driveInfo.AvailableFreeSpace;
                        }
                        catch(Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException(@"Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(@"Drive Root: " + driveRoot + @" | Exception: " + ex.Message, ex);
                            return false;
                        }
                       
                    }
                    CoreStaticMembers.ologger.LogToFile(@"End Checking drive space");

                    // This is an upper bound: deleting every recorded file can free at most
                    // totalHybridSize bytes. For example, 3 GB recorded plus 1 GB free can never
                    // fit a 5 GB file.
                    if (totalHybridSize + totalDriveSize < currentFileSize)
                    {
                        CoreStaticMembers.ologger.LogError(@"The file will not fit the hybrid size even if we deleted all files");
                        return false;
                    }

                    UInt64 maxHybridSize = 0;
                    if (oSettings._Configurations.LimitHybridBackupSize)
                    {
                        // The cast happens before the multiply so the scaling is done in 64 bits.
                        // For example, 10 GB gives 10 × 1073741824 = 10737418240 bytes.
                        maxHybridSize = (UInt64)oSettings._Configurations.HybridSizeinGB * 1073741824ul;
                        if (maxHybridSize < currentFileSize)
                        {
                            CoreStaticMembers.ologger.LogError(@"The file will not fit the hybrid size even if we deleted all files");
                            return false;
                        }
                    }

                    // This is the least amount to delete once purging starts, given in GB. An
                    // empty setting leaves it at 0.
                    string usMinSizeToPurge = (string)oSettings.GetValue("Hybrid:MinimumSizeToPurgeGB", Settings.SettingsType.Default);

                    UInt64 minSizeToPurge = 0;
                    if (!string.IsNullOrEmpty(usMinSizeToPurge))
                    {
                        minSizeToPurge = Convert.ToUInt64(usMinSizeToPurge);
                    }
                    minSizeToPurge *= 1073741824ul;

                    CoreStaticMembers.ologger.LogToFile(@"Min purge size: " + usMinSizeToPurge + " GB");
                    bool retVal = false;

                    CoreStaticMembers.ologger.LogToFile(@"Begin Purging files");
                    foreach (KeyValuePair<DateTime, HybridDBManager.HybridFileInfo> pair in filesInfo)
                    {
                        // While re-indexing runs, only its abort flag stops the loop; otherwise a
                        // backup-manager abort or pause does. Because && binds before ||, this
                        // reads (reindex && reindexAborted) || ((aborted || paused) && !reindex).
                        bool aboarded = this._bHybridReIndexStarted && this.IsHybridReindexingAborted() ||
                            (this.bBackupManagerAborted || this.bBackupManagerPaused) && !this._bHybridReIndexStarted;
                        if (aboarded)
                        {
                            retVal = false;
                            break;
                        }

                        CoreStaticMembers.ologger.LogToFile(@"Getting Hybrid path for: " + pair.Value.Path);
                        HybridDBManager.HybridFileInfo fileData = pair.Value;
                        string hybrPth = this.GetHybridPath(fileData.Path, fileData.Flags);

                        if (!string.IsNullOrEmpty(hybrPth))
                        {
                            CoreStaticMembers.ologger.LogToFile(@"Hybrid Path: " + hybrPth);

                            bool success = true;
                            int actualTries = 0;

                            CoreStaticMembers.ologger.LogToFile(@"Deleting file: " + hybrPth);
                            bool fileExists = false;

                            // A file already gone from disk still counts as success, so its stale
                            // record is removed. Its size is not subtracted, because nothing was
                            // freed.
                            if (File.Exists(hybrPth))
                            {
                                fileExists = true;

								// The delete is tried up to 5 times, and success means the file no
								// longer exists. If it still exists after the fifth try, its
								// record is kept and the loop moves on to the next entry.
								do
                                {
                                    File.Delete(hybrPth);
                                    success = !File.Exists(hybrPth);
                                    actualTries++;
                                } while (!success && actualTries < 5);
                            }

                            if (success)
                            {
                                CoreStaticMembers.ologger.LogToFile(@"removing entry from DB: " + pair.Value.Path); 
                                _hybridDB.DeleteFile(pair.Value.FileID);
     
                                if(fileExists)
                                {
                                    // All three running totals move together: the recorded size
                                    // shrinks, while the freed amount and the estimated free space
                                    // grow by the same bytes.
                                    totalHybridSize -= fileData.FileSize;
                                    totalPurgedFilesSize += fileData.FileSize;
                                    totalDriveSize += fileData.FileSize;
                                }

                                if (oSettings._Configurations.LimitHybridBackupSize)
                                {
                                    // Deleting continues while any test holds: the total is at or
                                    // over the cap, headroom under the cap is smaller than the
                                    // file, free disk is not larger than the file, or less than
                                    // the minimum has been purged while records remain. The first
                                    // test short-circuits, so max minus total cannot underflow.
                                    // For example, with a 10 GB cap, 9.5 GB total and a 1 GB file,
                                    // headroom is 0.5 GB, so deleting continues.
                                    if (totalHybridSize >= maxHybridSize || (maxHybridSize - totalHybridSize < currentFileSize) ||
                                        totalDriveSize <= currentFileSize || totalPurgedFilesSize < minSizeToPurge && totalHybridSize != 0)
                                    {
                                        continue;
                                    }

                                    CoreStaticMembers.ologger.LogToFile(@"We have enough space, file will be taken to backup");
                                    retVal = true;
                                    break;

                                }
                                else
                                {
                                    // Without a size cap only real disk space matters. Free space
                                    // is therefore re-queried after each delete instead of relying
                                    // on the running totalDriveSize estimate.
                                    UInt64 totalSpaceCheckDrive = 0;

                                    if(Win32.PathIsUNC(oSettings._Configurations.HybridBackupFolder))
                                    {
                                        try
                                        {
                                            totalSpaceCheckDrive = Win32.GetFreeSpaceFromPath(oSettings._Configurations.HybridBackupFolder);
                                        }
                                        catch(Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogException(@"Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                            CoreStaticMembers.ologger.LogException(@"Drive Root: " + driveRoot + @" | Exception: " + ex.Message, ex);
                                            // Returning here skips the final commit and the
                                            // lastPurgeDate update below.
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            DriveInfo driveInfo = new DriveInfo(driveRoot);
                                            totalSpaceCheckDrive = (UInt64)driveInfo.AvailableFreeSpace;
                                        }
                                        catch(Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogException(@"Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                            CoreStaticMembers.ologger.LogException(@"Drive Root: " + driveRoot + @" | Exception: " + ex.Message, ex);
                                            return false;
                                        }
                                       
                                    }



                                    // Deleting stops once the file fits on disk and either the
                                    // minimum purge amount has been freed or every recorded file
                                    // is gone.
                                    if (totalSpaceCheckDrive >= currentFileSize && (totalPurgedFilesSize >= minSizeToPurge || totalHybridSize == 0))
                                    {
                                        retVal = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile(@"Purge Ended, Result: " + (retVal ? @"Success" : @"Failed"));

                    // This commits the record deletions made during the loop, whether or not
                    // enough space was found.
                    _hybridDB.ForceCommitTransactions(true);
                    if(retVal || totalHybridSize == 0)
                    {
                        // We update the last purge date only if we purged all the files or we have enough space to put the current file
                        oSettings.hybridConfig.lastPurgeDate = DateTime.Now;
                        oSettings.SaveHybridConfig();
                    }

                    return retVal;

                }
                else
                {
                    CoreStaticMembers.ologger.LogError(@"Failed while purging files, could not read Files records");
                }

                // This is reached only when ReadFileInfo reports failure.
                return false;
            }
        }

        /// <summary>
        /// Maps a source path to its copy under HybridBackupFolder by dropping colons and leading
        /// separators. For example, C:\Data\a.txt becomes HybridBackupFolder\C\Data\a.txt, with
        /// suffixes added according to Flags.
        /// </summary>
        public string GetHybridPath(string filePath, int  Flags)
        {
            
            string formattedPath = filePath.Replace(@":", "");
            // The verbatim @"\\" is two backslashes and "\\" is one, so doubled separators
            // collapse. A UNC path such as \\srv\share\f becomes \srv\share\f.
            formattedPath = formattedPath.Replace(@"\\", "\\");
            // Leading separators are trimmed because Path.Combine returns a rooted second argument
            // unchanged. Without the trim, the result would not sit under HybridBackupFolder.
            formattedPath = formattedPath.TrimStart(new char[] {'\\', '/'});	
            string hybridPath = Path.Combine(Settings.GetInstance()._Configurations.HybridBackupFolder, formattedPath);

			// .zxd is added only when BlockLevel is set without BlockSource. .zip is appended
			// after it, so a compressed block-level file ends in .zxd.zip.
			if((Flags & (int)FileFlags.FlagsNumbers.BlockLevel) == (int)FileFlags.FlagsNumbers.BlockLevel &&
				(Flags & (int)FileFlags.FlagsNumbers.BlockSource) != (int)FileFlags.FlagsNumbers.BlockSource)
			{
                hybridPath += ".zxd";
			}

			if(((int)FileFlags.FlagsNumbers.Compressed & Flags) == (int)FileFlags.FlagsNumbers.Compressed)
			{
                hybridPath += ".zip";
			}

            return hybridPath;
        }
        #endregion

        #region BackupManagerDelegates
        /// <summary>
        /// These delegate types carry backup completion, progress, flag changes, errors, UI status,
        /// web-deleted file lists, scan completion, re-index progress and cache checks.
        /// </summary>
        public delegate void BackupManagerComplete();
        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);
        public delegate void BackupManagerUserFlagsUpdated(Int32 nFlags);
        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);
        public delegate void BackupManagerSendUIStatus(BackupStatus oBackupStatus);
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);
        public delegate void ScannerCompleted();
        /// <summary>
        /// Reports re-index progress as a percentage together with the running item count and total
        /// size.
        /// </summary>
        public delegate void HybridReindexProgressDelegate(int Precentage, long totalCount, long totalSize);
        public delegate void CheckCacheDelegate();
        #endregion

        #region

        /// <summary>
        /// Tells the caller how to handle a file with respect to VSS: do not use VSS, force it, or
        /// skip the file.
        /// </summary>
        public enum VSSError { DoNotUseVSS = 0, ForceVSS = 1, SkipFile = 2 }

        #endregion

        /// <summary>
        /// This is shared by all instances and created lazily in PurgeHybridBackup, which connects
        /// it and initializes its writers on each call.
        /// </summary>
        private static HybridDBManager _hybridDB = null;
    }
}
