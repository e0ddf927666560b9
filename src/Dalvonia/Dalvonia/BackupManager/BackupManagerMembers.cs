using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;
using JalteTra;
using Dalvonia.HybridBackup;

namespace Dalvonia.BackupManager
{
    // The BackupManager members its eight parts call and none of them declares.
    internal partial class BackupManager
    {
        // out target of the plugins' vProcessFile in DoBackup: the file was not processed.
        private bool bErrorOccurred = false;

        private void vSendGenericUIProgress(BackupProgressState enumState)
        {
            BackupProgressInfo oInfo = new BackupProgressInfo();
            oInfo.sFullFileName = string.Empty;
            oInfo.sFileName = string.Empty;
            oInfo.enumProgressState = enumState;
            if (BackupManagerProgressEvent != null)
                BackupManagerProgressEvent(oInfo);
        }

        private void vSendXDeltaOPorogress(string sFileName)
        {
            BackupProgressInfo oInfo = new BackupProgressInfo(sFileName, Path.GetFileName(sFileName), 0, BackupProgressState.Copying, 1);
            oInfo.bIsXDeltaProgress = true;
            if (BackupManagerProgressEvent != null)
                BackupManagerProgressEvent(oInfo);
        }

        private void _VSSManager_CreatingVssSnapshtEvent()
        {
            BackupProgressInfo oInfo = new BackupProgressInfo(string.Empty, string.Empty, 0, BackupProgressState.Preparing, 0);
            oInfo.bIsVssProgress = true;
            if (BackupManagerProgressEvent != null)
                BackupManagerProgressEvent(oInfo);
        }

        // True when the current connection is not one the settings allow: the backup stays paused.
        private bool bHandleNetworkConnection(bool bPause = true)
        {
            if (new ConnectionsType().bIsConnectionTypeAllowed())
                return false;

            CoreStaticMembers.ologger.LogToFile("BackupManager --- the current connection type is not allowed, backup paused", LogActionStatus.Warning, LogActionType.Information);
            if (bPause && !bBackupManagerPaused)
                Pause();
            return true;
        }

        private void NetworkAvailabilityChanged(object sender, EventArgs e)
        {
            if (bBackupManagerPaused && new ConnectionsType().bIsConnectionTypeAllowed())
                Resume(false);
            else
                bHandleNetworkConnection();
        }

        private void vUploadThumbs()
        {
            oThumbsUploadOnlineHandler = new Upload(true);
            oThumbsUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
        }

        private void vSaveLastBackupDate()
        {
            try
            {
                File.WriteAllText(Path.Combine(oSettings._DalvoniaPaths.JobFolder, "LastBackupDate"), dtiBackupFinishTime.ToFileTimeUtc().ToString());
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("BackupManager --- vSaveLastBackupDate", ex);
            }
        }

        // The files skipped in this run go back into the pending list for the next one.
        private void vAddSkippedFilesToMainBackupList()
        {
            lock (DicSkippedFiles)
            {
                foreach (SkippedItems oItem in DicSkippedFiles.Values)
                {
                    if (File.Exists(oItem.Item.fsiFile.FullName))
                        m_backupList.AddEntry(oItem.Item.fsiFile, true, oItem.Reason);
                }
                DicSkippedFiles.Clear();
            }
        }

        // The forced VSS and block-level extensions, before the rules handler exists (ReloadExtensionsList reloads them with it).
        private void vLoadBackupSettings()
        {
            lock (extensionsLock)
            {
                aForcedVSSExtensions = oSettings.GetForcedVSSExts();
                aBLExtensions = oSettings.GetForcedBlockLevelExts();
            }
        }

        private void CheckCommitHybridTransactions()
        {
            if (_hybridDB != null)
                _hybridDB.ForceCommitTransactions(true);
        }

        // The local (hybrid) copy of a backed-up file, under the hybrid folder as the restore program looks for it (a compressed
        // backup as a one-entry zip, ".zip" added), with the file's modification date, and recorded in the hybrid DB. With hybrid
        // backup on, the upload leaves its cache file (the zip it was made from, found by the source its .GSxml names): that is
        // the copy, and it leaves the cache here.
        // The purge makes room only when the file would not fit: on the drive, or under the size limit when one is set.
        private void ApplyHybridBackup(UploadedFileInfo oFileInfo, string sSourcePath, bool bIsBlockLevel, bool bIsBlockSource, bool bPurge, string sCachePath)
        {
            string sCache = sCachePath;
            foreach (string sGSXml in Directory.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory, "*.GSxml"))
            {
                if (String.IsNullOrEmpty(sCache) && sGetFilePathFromGSXMl(sGSXml) == sSourcePath)
                    sCache = sGSXml.Substring(0, sGSXml.Length - ".GSxml".Length);
            }
            try
            {
                if (!_hybridFiltersManager.IsFileIncludedInHybrid(sSourcePath))
                    return;
                FileInfo fi = new FileInfo(sSourcePath);
                if (_hybridDB == null)
                {
                    _hybridDB = new HybridDBManager(oSettings._DalvoniaPaths.HybridDBPath);
                    _hybridDB.CreateDB();
                }
                _hybridDB.ConnectDB();
                _hybridDB.CheckInitWriters();
                ulong ulTotalSize;
                _hybridDB.GetTotalSize(out ulTotalSize);
                bool bFits = Win32.GetFreeSpaceFromPath(oSettings._Configurations.HybridBackupFolder) > (ulong)fi.Length && (!oSettings._Configurations.LimitHybridBackupSize
                    || ulTotalSize + (ulong)fi.Length <= (ulong)oSettings._Configurations.HybridSizeinGB * 1073741824ul);
                if (bPurge && !bFits && !PurgeHybridBackup((ulong)fi.Length))
                    return;
                int nFlags = (int)oFileInfo.nFileFlags;
                string sHybridPath = GetHybridPath(sSourcePath, nFlags);
                Directory.CreateDirectory(Path.GetDirectoryName(sHybridPath));
                if (File.Exists(sCache))
                    File.Copy(sCache, sHybridPath, true);
                else if ((nFlags & (int)FileFlags.FlagsNumbers.Compressed) != 0)
                    using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                    {
                        zip.AddFile(sSourcePath, "");
                        zip.Save(sHybridPath);
                    }
                else
                    File.Copy(sSourcePath, sHybridPath, true);
                File.SetLastWriteTimeUtc(sHybridPath, fi.LastWriteTimeUtc);
                _hybridDB.InsertFile(HashGenerator.sComputeHashForString(sSourcePath), sSourcePath, (ulong)fi.Length, nFlags);
            }
            finally
            {
                if (!String.IsNullOrEmpty(sCache))
                {
                    File.Delete(sCache);
                    File.Delete(sCache + ".GSxml");
                }
            }
        }

        // Copies every backed-up file the hybrid folder lacks, reporting progress.
        public void StartHybridReIndex()
        {
            AbortHybridReIndexEvent = new System.Threading.ManualResetEvent(false);
            _bHybridReIndexStarted = true;
            List<VersioningInfo> lstItems;
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                lstItems = new List<VersioningInfo>(CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Values);
            _totalReIndexCount = lstItems.Count;
            _totalReindexCountProcessed = 0;
            try
            {
                foreach (VersioningInfo oInfo in lstItems)
                {
                    if (IsHybridReindexingAborted())
                        break;
                    if (File.Exists(oInfo.m_sItemFullPath) && !File.Exists(GetHybridPath(oInfo.m_sItemFullPath, (int)oInfo.m_flags)))
                        ApplyHybridBackup(new UploadedFileInfo { nFileFlags = oInfo.m_flags }, oInfo.m_sItemFullPath, false, false, false, "");
                    ++_totalReindexCountProcessed;
                    if (HybridReindexProgressEvent != null)
                        HybridReindexProgressEvent((int)(_totalReindexCountProcessed * 100 / _totalReIndexCount), _totalReIndexCount, _totalReindexSize);
                }
            }
            finally
            {
                CheckCommitHybridTransactions();
                _bHybridReIndexStarted = false;
            }
        }

        public void AbortHybridReIndexing()
        {
            if (AbortHybridReIndexEvent != null)
                AbortHybridReIndexEvent.Set();
        }

        private bool IsHybridReindexingAborted()
        {
            return AbortHybridReIndexEvent != null && AbortHybridReIndexEvent.WaitOne(0);
        }

        private bool bCompareFilesHashes(string sGSXmlPath, string sHash)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sGSXmlPath);
            XmlNode xHash = xDoc.SelectSingleNode("OnlineApi/GSXml/FileHash");
            return xHash != null && xHash.InnerText == sHash;
        }

        private string sGetFilePathFromGSXMl(string sGSXmlPath)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sGSXmlPath);
                return xDoc.SelectSingleNode("OnlineApi/GSXml/SourcePath").InnerText;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oUploadOnlineHandler_OnlineHandlerError --- ErrorCode : " + enumErrorCode + " Error Message : " + sXMLResponse, LogActionStatus.Failed, LogActionType.UploadReport);
            bShouldStartOMForUpload = true;
        }

        private void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            if (BackupManagerProgressEvent != null)
                BackupManagerProgressEvent(oProgressInfo);
        }

        // Uploaded files leave the cache: recorded as the dedup answer records them, and the cache count goes down.
        private void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(filesName, errorCode);
            for (int i = 0; i < filesName.Length; i++)
            {
                if (nBackupCacheFilesCount > 0)
                    System.Threading.Interlocked.Decrement(ref nBackupCacheFilesCount);
            }
            eventCahcelimitReached.Set();
        }

        private void oCheckDeDupOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            bDedupQueCompleteRecieved = true;
        }

        private void oCheckDeDupOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_OnlineHandlerError --- ErrorCode : " + enumErrorCode + " Error Message : " + sXMLResponse, LogActionStatus.Failed, LogActionType.CheckDedupe);
            bDedupQueCompleteRecieved = true;
        }
    }

    // The path helpers the hybrid purge calls, over System.IO.
    internal static class Win32
    {
        public static bool PathIsUNC(string sPath)
        {
            return sPath.StartsWith(@"\\") || sPath.StartsWith("//");
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        public static UInt64 GetFreeSpaceFromPath(string sPath)
        {
            string sRoot = Path.GetPathRoot(Path.GetFullPath(sPath));
            ulong ulFree, ulTotal, ulTotalFree;
            if (PathIsUNC(sRoot) && GetDiskFreeSpaceEx(sRoot.TrimEnd('\\', '/') + "\\", out ulFree, out ulTotal, out ulTotalFree))
                return ulFree;
            return (UInt64)new DriveInfo(sRoot).AvailableFreeSpace;
        }
    }
}
