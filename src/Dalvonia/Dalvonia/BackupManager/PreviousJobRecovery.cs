/*
 * Finds leftover "._GSxml" files in the dedup temp folder, tries to delete each one, and returns
 * the paths it found.
 */
using System;
using Dalvonia.CommonTypes;
using LanreNor;
using System.IO;

namespace Dalvonia.BackupManager
{
    class PreviousJobRecovery
    {
        #region RecoveryChecks

        public string[] sArrCheckForPendingCheckDeDupGSXML(out string[] sArrFilesNames, out DalvoniaErrorCodes[] enumArrErrorCodes)
        {
            string[] sArrFilesPaths = null;
            sArrFilesNames = null;
            enumArrErrorCodes = null;
            try
            {
                // If the temp folder is missing or cannot be read, the outer catch returns null,
                // because sArrFilesPaths has not been assigned yet.
                sArrFilesPaths = Directory.GetFiles(CoreStaticMembers.oSettings.DeDupTempFolderPath, "*._GSxml");
                sArrFilesNames = new string[sArrFilesPaths.Length];
                enumArrErrorCodes = new DalvoniaErrorCodes[sArrFilesPaths.Length];
                for (int i = 0; i < sArrFilesPaths.Length; i++)
                {
                    // A file that cannot be deleted is skipped silently, and its path is still
                    // included in the returned array.
                    try
                    {
                        File.Delete(sArrFilesPaths[i]);
                    }
                    catch (Exception)
                    {
                    }
                }
                return sArrFilesPaths;
            }
            catch (Exception)
            {
                return sArrFilesPaths;
            }
        }        
        #endregion
    }
}
