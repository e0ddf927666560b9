/*
 * Holds account, machine, storage and transfer values as public fields, plus a table of forced
 * speed caps. ForcedCaps is ordered by descending key through DescendCompare, and
 * GetForcedCapSpeedinBytes walks it under a lock to pick the cap whose threshold the account's
 * used cold storage exceeds, returning 0 when no cap applies.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

namespace Dalvonia
{
    public class OnlineSettings
    {
        public string ServerURL = string.Empty, SignupServerURL = string.Empty;
        public string TempDir = string.Empty, LongPathFolder = string.Empty;
        public string MergeFolder = string.Empty, LogPath = string.Empty;
        public string Email = string.Empty, Password = string.Empty;
        public string EncryptionPassword = string.Empty, HashedEncryptionPassword;
        public string MachineGUID = string.Empty, MachineName = string.Empty;
        public string SystemAccount = string.Empty, ClientName = string.Empty;
        public string NoBackupZone = string.Empty, NoDalvoniaZone = string.Empty;

        public int MaxTransfer = 0, MaxDownloadedFilesPerGroup = 0, MaxUploadedFilesPerGroup = 0;
        public int MinUpdateRate = 0, BufferSize = 0, MaxNameLength = 0, LogLevel = 0;

        public long ChunkSize = 0, MaxDownloadFileSize = 0, MaxUploadFileSize = 0, MaxSpeed = 0;
        public ulong TotalSpaceMachine = 0, UsedSpaceMachine = 0, UsedSpaceUser = 0, UsedSpaceAccount = 0;
        public ulong TotalSpaceUser = 0, TotalSpaceAccount = 0;
        public ulong UsedColdStorageMachine = 0, TotalColdStorageMachine = 0, UsedColdStorageUser = 0, TotalColdStorageUser = 0;
        public ulong UsedColdStorageAccount = 0, TotalColdStorageAccount = 0;
        public bool Throttle = false, LogEnabled = false, IsAdmin = true, IsTrial = false, IsColdStorageShown = false;
        public bool AllowNonLocalDrivesBackup = true, AllowCustomEncryption = true;

        public DateTime registrationEndDate = DateTime.MaxValue;
        /// <summary>
        /// Keys are compared against used cold storage and values are returned as caps; the
        /// descending comparer makes enumeration start at the largest key. Adding a key already
        /// present throws, since SortedDictionary forbids duplicates.
        /// </summary>
        public SortedDictionary<ulong, ulong> ForcedCaps = new SortedDictionary<ulong, ulong>(new DescendCompare());
        public bool IsFreeAccount = false, IsPremiumAccount = false;

        public PlanType planType = PlanType.Home;


        public enum PlanType
        {
            Home,
            Business,
            MSP,
            Reseller
        }

        public enum SubFreq
        {
            Trial,
            Free,
            Monthly,
            Yearly
        }

        public ulong GetForcedCapSpeedinBytes()
        {
            // Locking on the dictionary serializes callers that lock it too; any exception inside
            // is swallowed and yields 0.
            lock (ForcedCaps)
            {
                try
                {
                    string SpecialFilePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, @"xzbc.dat");
                    if (File.Exists(SpecialFilePath)) //no throttling for special customers
                        return 0;

                    // Caps apply only when the total cold storage is exactly UInt64.MaxValue; any
                    // other total returns 0.
                    if (this.TotalColdStorageAccount == UInt64.MaxValue)
                    {
                        // Returns the value of the largest key strictly below the usage: with keys
                        // 100 and 50, usage 75 skips 100 and returns the cap at 50, while usage of
                        // 50 or less matches nothing.
                        foreach (KeyValuePair<ulong, ulong> pair in ForcedCaps)
                        {
                            ulong used = pair.Key;
                            if (this.UsedColdStorageAccount > used)
                                return pair.Value;
                        }
                    }

                    return 0; //no throttling
                }
                catch (Exception)
                {
                }

                return 0;
            }
        }
    }

    class DescendCompare : IComparer<ulong>
    {
        /// <summary>
        /// Reverses the natural order so larger numbers sort first; equal values return 0.
        /// </summary>
        public int Compare(ulong X, ulong Y)
        {
            if (X > Y)
                return -1;
            else if (X < Y)
                return 1;
            return 0;
        }
    }
}
