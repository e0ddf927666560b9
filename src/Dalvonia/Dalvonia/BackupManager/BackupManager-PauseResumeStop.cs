/*
 * Controls a running backup: pausing, resuming and stopping its worker pieces, choosing per file
 * whether to read it from a volume snapshot, reloading extension and cold-storage rules,
 * restarting the change watcher and pulling files out of a backup already under way. Pause, Resume
 * and the soft branch of Stop reset or set shared pause events and call vPause or vResume on each
 * handler and plugin that is not null. Pause and both branches of Stop abort block-level and rsync
 * work, signal the snapshot abort event and dispose the snapshot under VssInstanceLock. A hard
 * Stop goes further: it saves the pending list, stops timers, aborts handlers, terminates the
 * backup list and only then releases the pause events. The status flags bBackupManagerPaused,
 * bBackupManagerResumed, bBackupManagerSoftAbortedStatus and bBackupManagerAborted record which of
 * these calls ran last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Data;
using System.Data.SQLite;
using System.Timers;

using Ionic.Zip;

using LanreNor;

using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Microsoft.Win32;
using JalteTra;
//Upload Part

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {

        /// <summary>
        /// Works through the cases in a fixed order, and the first match decides. A non-local drive
        /// gives DoNotUseVSS. A forced extension gives ForceVSS. A file that opens read-write gives
        /// DoNotUseVSS. A file that is not writeable, matches a sharing-violation rule and was
        /// written within the last hour gives SkipFile. A file that still opens for reading gives
        /// DoNotUseVSS. Anything else gives ForceVSS.
        /// </summary>
        public BackupManager.VSSError EnableVSSForFile(String path)
        {
            CoreStaticMembers.ologger.LogToFile("Check Enable VSS");
            // The locality check runs before the forced-extension check, so a forced extension on
            // a non-local drive still gives DoNotUseVSS.
            if (!LocalDrivesEnumHandler.IsDriveLocal(path))
            {
                //VSS is not supported for Non-Local Drives
                return BackupManager.VSSError.DoNotUseVSS;
            }
            else
            {
                FileInfo f = new FileInfo(path);

                // Extension keeps its leading dot and is lowercased, so "Report.DOCX" is looked up
                // as ".docx". A file with no extension gives an empty string, which skips the
                // forced list entirely.
                string strExtension = f.Extension.ToLower();

                //Force VSS for the Extensions which we want to back-up from snapshot no exceptions
                if (!String.IsNullOrEmpty(strExtension) && aForcedVSSExtensions.Contains(strExtension))
                {
                    return BackupManager.VSSError.ForceVSS;
                }


                CoreStaticMembers.ologger.LogToFile("Check File accessibility");

                // File.Open with only an access argument asks for no sharing, so this succeeds
                // only when no other process holds the file open in a conflicting way; in that
                // case the file is read directly.
                if (IsFileAccessible(path, AccessMode.ReadWrite) == true)
                {
                    return BackupManager.VSSError.DoNotUseVSS;
                }
                else
                {



                    bool isWriteable = true;
                    // A read-only file skips the write probe; any other file is probed for write
                    // access on its own.
                    if ((f.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        isWriteable = true;
                    }
                    else
                    {
                        isWriteable = IsFileAccessible(path, AccessMode.Write);
                    }

                    //Skip the File : for write denied , sharing violation , modified from last 1 hr 
                    if (!isWriteable && IsFileSharingViolation(path) && IsFileModifiedWithin(path, 3600))
                    {
                        CoreStaticMembers.ologger.LogError("Silently (temporarily) inaccessible skipping file: " + path);
                        return BackupManager.VSSError.SkipFile;
                    }
                    else
                    {

                        // A file that refused read-write but still opens read-only is copied
                        // directly; only a file that refuses even a plain read is taken from the
                        // snapshot.
                        if (IsFileAccessible(path, AccessMode.Read) == true)
                        {
                            return BackupManager.VSSError.DoNotUseVSS;
                        }
                        else
                        {
                            //Should Force VSS as file is not accessible i.e its locked by someone.
                            return BackupManager.VSSError.ForceVSS;
                        }

                    }

                }
            }

        }
        /// <summary>
        /// Compares local time against the file's last write time in local time. With seconds =
        /// 3600, a file written 59 minutes ago gives about 3540 and returns true.
        /// </summary>
        public bool IsFileModifiedWithin(String path, uint seconds)
        {
            FileInfo f = new FileInfo(path);
            TimeSpan timeDiff = DateTime.Now - f.LastWriteTime;
            return timeDiff.TotalSeconds <= seconds;
        }

        /// <summary>
        /// A file matches when its lowercased extension is in the rule set, or when its full path
        /// starts with any listed path.
        /// </summary>
        public bool IsFileSharingViolation(String path)
        {
            //IsExtensionSharingViolation
            FileInfo f = new FileInfo(path);
            if (rulesHandler.DicSharingViolationExtensions.Contains(f.Extension.ToLower()))
            {
                return true;
            }
            //IsPathSharingViolation        
            foreach (string strPath in rulesHandler.SharingViolationPaths)
            {
                // Compares only the first strPath.Length characters of both strings and ignores
                // case. A rule "C:\Data" therefore matches "c:\data\x.db".
                if (String.Compare(strPath, 0, path, 0, strPath.Length, true) == 0)//case insensitive
                    return true;
            }


            return false;

        }


        /// <summary>
        /// This function checks whether file can be opened with the given access.
        /// if returns TRUE : means file is accessible with parameter given
        /// if returns FALSE : means file has some issue , either file does not exist or it has incorrect read,write access 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="mode"></param>
        public bool IsFileAccessible(string path, AccessMode mode)
        {

            try
            {
                FileAccess fileAccess = FileAccess.Read;

                // Any AccessMode value not listed keeps the default of FileAccess.Read.
                switch (mode)
                {
                    case AccessMode.Read:
                        fileAccess = FileAccess.Read;
                        break;
                    case AccessMode.Write:
                        fileAccess = FileAccess.Write;
                        break;
                    case AccessMode.ReadWrite:
                        fileAccess = FileAccess.ReadWrite;
                        break;
                }
                try
                {
                    // The stream is closed at once. The method only tests whether the open
                    // succeeds and keeps no handle.
                    using (FileStream f = File.Open(path, FileMode.Open, fileAccess))
                    {
                    }
                    return true;
                }

                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message);
                    return false;
                }
            }
            catch (Exception es)
            {
                CoreStaticMembers.ologger.LogException(es.Message);
            }

            return false;
        }

        /// <summary>
        /// Replaces both extension lists and reloads the sharing-violation rules, all under
        /// extensionsLock, so the three are refreshed as one step against other callers that take
        /// the same lock.
        /// </summary>
        public void ReloadExtensionsList()
        {

            lock (extensionsLock)
            {

                //Update VSS forced extensions
                aForcedVSSExtensions = oSettings.GetForcedVSSExts();



                string strLoadExts = "Forced VSS extensions: ";
                // Builds a log line with each entry followed by ';'. For example, entries ".x" and
                // ".y" give "Forced VSS extensions: .x;.y;".
                foreach (string str in aForcedVSSExtensions)
                {
                    string tempStr = str;
                    tempStr = tempStr + ';';
                    strLoadExts = strLoadExts + tempStr;
                }

                CoreStaticMembers.ologger.LogToFile(strLoadExts);


                strLoadExts = String.Empty;

                //Update Block Level Forced Extensions
                aBLExtensions = oSettings.GetForcedBlockLevelExts();


                strLoadExts = "Forced BL extensions: ";
                // The block-level list is checked for null before it is logged; a null list logs
                // only the prefix.
                if (aBLExtensions != null)
                {
                    foreach (string str in aBLExtensions)
                    {
                        string tempStr = str;
                        tempStr = tempStr + ';';
                        strLoadExts = strLoadExts + tempStr;
                    }
                }

                CoreStaticMembers.ologger.LogToFile(strLoadExts);

                rulesHandler.LoadSharingViolationRules();
            }

        }


        /// <summary>
        /// Rebuilds the validator from the data XML path only when one already exists. When the
        /// field is null, it stays null after this call.
        /// </summary>
        public void ReloadColdStorageRules()
        {

            lock (_coldStorageLock)
            {
                if (_ColdStorageVal != null)
                {
                    Settings objSettingsInstance = Settings.GetInstance();
                    _ColdStorageVal = null;
                    _ColdStorageVal = new ColdStorageValidator(objSettingsInstance._DalvoniaPaths.DataXMLPath);
                }
            }

        }


        /// <summary>
        /// Scans each added path into m_backupList. Each path gets freshly built scan options: the
        /// excluded-paths list, the global auto-exclude and filter rules, and the current
        /// non-local-drive setting.
        /// </summary>
        public void AddQueueItems(Dictionary<string, ItemType> addedItems)
        {

            foreach (string strItemPath in addedItems.Keys)
            {

                Scanner.ScanOptions oOpts = new Scanner.ScanOptions();
                oOpts.CreateExcludedPathsList();
                oOpts.AddGlobalRules(_autoExcludeAndFiltersPaths);
                oOpts.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                SearchDir oSearch = new SearchDir(strItemPath, m_backupList) 
                {
                    oScanOption = oOpts
                };

                oSearch.StartSearching();
                oSearch = null;
                oOpts = null;
            }

        }

        /// <summary>
        /// Reuses the existing watcher after stopping it, or creates one on the first call. It is
        /// started again in every case, with bForceAddDrives passed through.
        /// </summary>
        public void RestartWatcher(bool bForceAddDrives = false)
        {

            if (oWatcher != null)
            {
                oWatcher.vStopWatcher();

            }
            else
            {
                oWatcher = new DordeLix.DordeLix();
            }

            // Each handler is removed before it is added. Removing a delegate that is not attached
            // does nothing, so repeated restarts leave exactly one subscription per event. When
            // the watcher is disabled, no handlers are attached, but the watcher is still started.
            if (Settings.GetInstance().EnableWatcher())
            {
                //Add Event Handlers
                oWatcher.eventFileChanged -= new DordeLix.DordeLixEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                oWatcher.eventFolderChanged -= new DordeLix.DordeLixEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                oWatcher.eventFileDeleted -= new DordeLix.DordeLixEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                oWatcher.eventDriveConected -= new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);

                oWatcher.eventFileChanged += new DordeLix.DordeLixEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                oWatcher.eventFolderChanged += new DordeLix.DordeLixEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                oWatcher.eventFileDeleted += new DordeLix.DordeLixEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                oWatcher.eventDriveConected += new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
            }

            oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, bForceAddDrives);

        }

        /// <summary>
        /// Resetting the pause events first blocks the populator and backup loop. The plugins and
        /// online handlers are then paused, in-flight delta and rsync operations are aborted, and
        /// the snapshot is released.
        /// </summary>
        public void Pause()
        {
            try
            {

                if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
                {
                    oFilesPopulator.MrePauseEvent.Reset();
                }

                if (mrePauseEvent != null)
                {
                    mrePauseEvent.Reset();
                }

                if (_ICompressorBackupPlugin != null)
                {
                    _ICompressorBackupPlugin.vPause();
                }

                if (_IHashGeneratorPlugin != null)
                {
                    _IHashGeneratorPlugin.vPause();
                }

                if (oUploadOnlineHandler != null)
                {
                    oUploadOnlineHandler.vPause();
                }

                if (oCheckDeDupOnlineHandler != null)
                {
                    oCheckDeDupOnlineHandler.vPause();
                }

                if (oThumbsUploadOnlineHandler != null)
                {
                    oThumbsUploadOnlineHandler.vPause();
                }

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... BEGIN Abort XDelta Objects ", LogActionStatus.Begin, LogActionType.All);

                if (_BlManager != null)
                {
                    _BlManager.AbortXDeltaOPs();
                }

                if (_rsManager != null)
                {
                    _rsManager.AbortRSyncOPs();
                }

                // The named abort event is signalled before the snapshot is disposed, so a
                // snapshot operation in progress is told to stop before its instance is torn down.
                AbortVSS();

                // VssInstanceLock serializes this disposal with the other code paths that dispose
                // the snapshot.
                lock (VssInstanceLock)
                {
                    if (_VSSManager != null)
                    {
                        _VSSManager.DisposeSnapshot();
                    }
                }

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... END Abort XDelta Objects ", LogActionStatus.Begin, LogActionType.All);

                // The flags are set only when every step above finished. An exception is logged
                // and leaves the previous flags unchanged.
                bBackupManagerPaused = true;
                bBackupManagerResumed = false;

            }
            catch (Exception ex)
            {

                CoreStaticMembers.ologger.LogException("Could not pause backup", ex);

            }
        }

        /// <summary>
        /// Releases the populator first. If network handling takes over, the method returns early,
        /// with only the populator running and the paused flag cleared. Otherwise it releases the
        /// main pause event, resumes the handlers and plugins, and recomputes the cache counters.
        /// </summary>
        public void Resume(bool bCheckNetworkConfig = true, bool bResumeFromCSE = false)
        {

            CoreStaticMembers.ologger.LogToFile("BackupManager :::  Resume ... BEGIN ", LogActionStatus.Begin, LogActionType.All);

            try
            {

                bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;

                bBackupManagerSoftAbortedStatus = false;

                // With CES enabled, the resumed flag is left as it was.
                if (!bCSEEnabled)
                {
                    bBackupManagerResumed = true;
                }

                if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
                {
                    oFilesPopulator.MrePauseEvent.Set();
                }

                if (bCheckNetworkConfig)
                {
                    // When bHandleNetworkConnection returns true, mrePauseEvent stays reset and no
                    // online handler or plugin is resumed by this call.
                    if (bHandleNetworkConnection())
                    {
                        bBackupManagerPaused = false;
                        return;
                    }
                }

                if (mrePauseEvent != null)
                {
                    mrePauseEvent.Set();
                }

                vResumeOnlineHandlers(bResumeFromCSE);

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Resume ... bCSEEnabled value :" + bCSEEnabled, LogActionStatus.Begin, LogActionType.All);

                // With CES enabled, a normal resume puts every list entry back into the
                // not-processed state. A resume coming from CSE keeps the list as it is.
                if (bCSEEnabled && !bResumeFromCSE && m_backupList != null)
                {
                    m_backupList.vUpdateListToNotProcessedState();
                }

                // Failures while resuming the plugins are swallowed, so the counter reset below
                // still runs.
                try
                {
                    if (_ICompressorBackupPlugin != null)
                    {
                        _ICompressorBackupPlugin.vResume();
                    }

                    if (_IHashGeneratorPlugin != null)
                    {
                        _IHashGeneratorPlugin.vResume();
                    }
                }
                catch
                {

                }

                bBackupManagerPaused = false;
                bDedupQueCompleteRecieved = true;
                nLastCheckTime = DateTime.Now;
                // The cache size and file count are zeroed and then rebuilt by
                // vGetChachCountAndSize, so the totals come from that rescan rather than from what
                // was accumulated earlier.
                lBackupCacheSize = 0;
                nBackupCacheFilesCount = 0;

                vGetChachCountAndSize();
            }
            catch (Exception ex)
            {

                CoreStaticMembers.ologger.LogException("Could not resume backup", ex);

            }

        }

        /// <summary>
        /// The upload handler is handled only when CES is disabled: a normal resume calls vResume,
        /// while a resume from CSE starts a new upload thread instead. The dedup, rename, purge,
        /// remove and thumbnail handlers are resumed whenever they exist.
        /// </summary>
        public void vResumeOnlineHandlers(bool bResumeFromCSE = false)
        {

            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... BEGIN ", LogActionStatus.Begin, LogActionType.All);

            bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;

            if (oUploadOnlineHandler != null && !bCSEEnabled)
            {
                if (!bResumeFromCSE)
                {
                    oUploadOnlineHandler.vResume();
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ...... vResumeOnlineHandlers", LogActionStatus.Begin);
                    vStartOnlineManagerUploadThread();
                }
            }

            if (oCheckDeDupOnlineHandler != null)
            {
                oCheckDeDupOnlineHandler.vResume();
            }

            if (oRenameOnlineHandler != null)
            {
                oRenameOnlineHandler.vResume();
            }

            if (oPurgeOnlineHandler != null)
            {
                oPurgeOnlineHandler.vResume();
            }

            if (oRemoveOnlineHandler != null)
            {
                oRemoveOnlineHandler.vResume();
            }

            if (oThumbsUploadOnlineHandler != null)
            {
                oThumbsUploadOnlineHandler.vResume();
            }
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... END ", LogActionStatus.Begin, LogActionType.All);
        }

        /// <summary>
        /// Takes timerLockObject, the same lock ResetOnlineThreads holds, so a dedup restart and an
        /// upload restart never overlap.
        /// </summary>
        public void ResetDedupThread()
        {
            
            CoreStaticMembers.ologger.LogToFile("Entering reset lock");
            lock (timerLockObject)
            {
                CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetDedupThread ", LogActionStatus.Begin, LogActionType.All);

                CoreStaticMembers.ologger.LogToFile("STARTING CheckDeDup INSTANCE .... ResetOnlineThreads", LogActionStatus.Begin, LogActionType.All);

                vStartOnlineManagerCheckDeDupThread();
                CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetDedupThread ", LogActionStatus.Begin, LogActionType.All);

            }
        }

        /// <summary>
        /// Always sets bRunCheckDeDupNow. When an upload handler exists, it waits half a second,
        /// aborts the handler and its thread, and starts a fresh upload thread, all while holding
        /// timerLockObject.
        /// </summary>
        public void ResetOnlineThreads()
        {

            CoreStaticMembers.ologger.LogToFile("Entering reset lock");
            lock (timerLockObject)
            {
                CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetOnlineThreads ", LogActionStatus.Begin, LogActionType.All);

                bRunCheckDeDupNow = true;

                if (oUploadOnlineHandler != null)
                {

                    Thread.Sleep(500);
                    CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... ResetOnlineThreads", LogActionStatus.Begin, LogActionType.All);



                    oUploadOnlineHandler.vAbrot();

                    CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... ResetOnlineThreads", LogActionStatus.Begin, LogActionType.All);

                    if (oUploadThread != null)
                    {
                        try
                        {
                            // Exceptions from aborting the thread are ignored, so the new upload
                            // thread is still started.
                            oUploadThread.Abort();
                        }
                        catch (Exception) { }
                    }

                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE .... ResetOnlineThreads", LogActionStatus.Begin, LogActionType.All);

                    vStartOnlineManagerUploadThread();
                }




            }


            CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetOnlineThreads ", LogActionStatus.Begin, LogActionType.All);

        }

        /// <summary>
        /// The event name comes from the "mutexs:GUID_VSS_ABORT_MUTEX" setting. When no event with
        /// that name is open, OpenExisting throws and the exception is swallowed, so the call has
        /// no effect; an empty name skips the attempt.
        /// </summary>
        public void AbortVSS()
        {

            String strMutexName = (String)Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX");

            if (!String.IsNullOrEmpty(strMutexName))
            {
                try
                {
                    EventWaitHandle evtwdh = EventWaitHandle.OpenExisting(strMutexName);
                    evtwdh.Set();


                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Writes the pending backup list to disk; a false result is logged and not raised.
        /// </summary>
        public void DumpPendingFiles()
        {

            if (m_backupList != null)
            {
                bool bState = m_backupList.DumpToDisk();

                if (!bState)
                {
                    CoreStaticMembers.ologger.LogError("Failed dumping backup list to disk");
                }
            }

        }

        /// <summary>
        /// A soft abort pauses the work and cleans up its temporary state, but keeps the handlers,
        /// watcher and backup list. A hard stop saves the list, stops the timers, aborts the
        /// handlers, stops the watcher and terminates the list.
        /// </summary>
        public void Stop(bool bSoftAbort = false, bool bStopFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("Stop Backup");
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
            CoreStaticMembers.ologger.LogToFile("Soft Abort: " + bSoftAbort);
            

            if (bSoftAbort)
            {


                bProcessingStarted = false;

                // Resetting the pause event blocks the main backup loop without releasing it
                // again. In this branch nothing sets it, so work stays blocked until Resume.
                if (mrePauseEvent != null)
                {
                    mrePauseEvent.Reset();
                }

                bBackupManagerSoftAbortedStatus = true;
                bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerSet: " + (oUploadOnlineHandler != null));
                if (oUploadOnlineHandler != null)
                {
                    // With CES enabled, a stop not coming from CSE aborts the upload handler and
                    // its thread, and a stop from CSE leaves them running. With CES disabled,
                    // upload is only paused.
                    if (bCSEEnabled)
                    {
                        if (!bStopFromCSE)
                        {
                            CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... BackupManager Stop", LogActionStatus.Begin, LogActionType.All);

                            oUploadOnlineHandler.vAbrot();

                            CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... BackupManager Stop", LogActionStatus.Begin, LogActionType.All);

                            if (oUploadThread != null)
                            {
                                try
                                {
                                    oUploadThread.Abort();
                                }
                                catch (Exception) { }

                            }
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Pausing online handler");
                        oUploadOnlineHandler.vPause();
                    }
                }

                if (oCheckDeDupOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
                    oCheckDeDupOnlineHandler.vPause();
                }

                if (oPurgeOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing purge handler");
                    oPurgeOnlineHandler.vPause();
                }

                if (oThumbsUploadOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing thumbs handler");
                    oThumbsUploadOnlineHandler.vPause();
                }

                if (oRenameOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing rename handler");
                    oRenameOnlineHandler.vPause();
                }

                if (_ICompressorBackupPlugin != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing compressor handler");
                    _ICompressorBackupPlugin.vPause();
                }

                if (_IHashGeneratorPlugin != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing Hash generator handler");
                    _IHashGeneratorPlugin.vPause();
                }
               
                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.Begin, LogActionType.All);

                if (_BlManager != null)
                {
                    _BlManager.AbortXDeltaOPs();
                }

                if (_rsManager != null)
                {
                    _rsManager.AbortRSyncOPs();
                }

                AbortVSS();

                lock (VssInstanceLock)
                {
                    if (_VSSManager != null)
                    {
                        _VSSManager.DisposeSnapshot();
                    }
                }

                // The database field is cleared only when the disconnect succeeds. After a
                // failure, the instance stays set.
                if(_hybridDB != null)
                {
                    try
                    {
                        _hybridDB.DisconnectDB();
                        _hybridDB = null;
                    }
                    catch(Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Excpetion disconnecting Hybrid DB", ex);
                    }
                }

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.Begin, LogActionType.All);

                // With CES enabled, a stop not initiated from CSE deletes every file directly
                // under the backup cache directory. Each failure is logged per file and does not
                // stop the loop.
                if (bCSEEnabled && !bStopFromCSE)
                {
                    if (!String.IsNullOrEmpty(oSettings._DalvoniaPaths.BackupCacheDirectory))
                    {
                        string[] strFiles = Directory.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory);

                        foreach (string str in strFiles)
                        {
                            try
                            {
                                try
                                {
                                    File.Delete(str);
                                }
                                catch
                                {};

                                // The extension test is case-sensitive and matches ".GSxml"
                                // exactly.
                                if (Path.GetExtension(str) == ".GSxml")
                                {
                                    string strFilePath = string.Empty;
                                    strFilePath = sGetFilePathFromGSXMl(str);
                                    if (strFilePath != string.Empty)
                                    {
                                        m_backupList.GetEntry(strFilePath).enumFileStatus = BackupItemStatus.NotProcessed;
                                    }
                                }

                            }
                            catch (Exception)
                            {
                                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... Exception while deleting file from backupcache : File Name " + str, LogActionStatus.Begin, LogActionType.All);
                            }
                        }
                    }
                }



            }
            else
            {
                
                // The hard stop saves the pending list before anything else, because m_backupList
                // is terminated and cleared further down.
                bProcessingStarted = false;

                DumpPendingFiles();

                // Setting these events wakes threads waiting on the cache limit or on a run-now
                // request, so they are not left blocked during shutdown.
                if (eventCahcelimitReached != null)
                {
                    eventCahcelimitReached.Set();
                }

                if (oSendUIStatus != null)
                {
                    oSendUIStatus.Stop();
                    oSendUIStatus = null;
                }

                if (oOnlineDeleteTimer != null)
                {
                    oOnlineDeleteTimer.Stop();                   
                }
                if (oOnlineRenameTimer != null)
                {
                    oOnlineRenameTimer.Stop();
                }

                if (oFilesPopulator != null)
                {
                    oFilesPopulator.Cancel();
                }



                if (oGlobalDeDupTimer != null)
                {
                    oGlobalDeDupTimer.Stop();
                }

                if (CheckUploadArchiveTimer != null)
                {
                    CheckUploadArchiveTimer.Stop();
                }

                
                
                if (_backupArchiveManager != null)
                {
                    _backupArchiveManager.AbortArchive();
                }
                
                if (eventRunBackupNow != null)
                {
                    eventRunBackupNow.Set();
                }
                

                // The abort flags are set before the online handlers are aborted below.
                bBackupManagerAbortedStatus = true;
                bBackupManagerSoftAbortedStatus = false;
                bBackupManagerAborted = true;


                // The thread abort is wrapped in try, so a failure there, including a null thread,
                // is swallowed.
                if (oUploadOnlineHandler != null)
                {
                    oUploadOnlineHandler.vAbrot();
                    try
                    {
                        oUploadThread.Abort();
                    }
                    catch (Exception) 
                    {
                    }
                }

                if (oCheckDeDupOnlineHandler != null)
                {
                    oCheckDeDupOnlineHandler.vAbrot();
                }

                if (oPurgeOnlineHandler != null)
                {
                    oPurgeOnlineHandler.vAbrot();
                }


                if (oRenameOnlineHandler != null)
                {
                    oRenameOnlineHandler.vAbrot();
                }


                if (_ICompressorBackupPlugin != null)
                {
                    _ICompressorBackupPlugin.vPause();
                }

                if (_IHashGeneratorPlugin != null)
                {
                    _IHashGeneratorPlugin.vPause();
                }



                if (oWatcher != null)
                {
                    oWatcher.vStopWatcher();
                }

                if (CoreStaticMembers.oVersioningManager != null)
                {
                    CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
                    CoreStaticMembers.oVersioningManager = null;
                }

                if (oFilesPopulator != null)
                {
                    oFilesPopulator.nPopulatedCount = 0;
                }

                // The dedup temp-limit semaphore is closed, so a new one is needed before another
                // run can use it.
                oDeDupTempLimitSemaphore.Close();

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.Begin, LogActionType.All);

                if (_BlManager != null)
                {
                    _BlManager.AbortXDeltaOPs();
                }

                if (_rsManager != null)
                {
                    _rsManager.AbortRSyncOPs();
                }

                AbortVSS();

                lock (VssInstanceLock)
                {
                    if (_VSSManager != null)
                    {
                        _VSSManager.DisposeSnapshot();
                    }
                }

                CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.Begin, LogActionType.All);

                // The populator's pause event is released so that any populator blocked by Pause
                // can finish its cancellation.
                try
                {
                    if (oFilesPopulator != null)
                    {
                        oFilesPopulator.MrePauseEvent.Set();
                    }
                }
                catch { }

                if (m_backupList != null)
                {
                    m_backupList.Terminate();
                    m_backupList = null;
                }

                // The main pause event is released last, after the backup list is terminated and
                // set to null.
                if (mrePauseEvent != null)
                {
                    mrePauseEvent.Set();
                }




            }


        }
        /// <summary>
        /// Removes the listed files from the running backup. When bExcludeFromWatcher is true, they
        /// are also dropped from versioning and icon overlay and excluded from the watcher; when
        /// false, their manual watch entries are refreshed. Each file is aborted in the hash and
        /// compressor plugins and in the upload handler, and its temporary copies are deleted.
        /// </summary>
        public void vAbrotFile(List<string> lstFilePath, bool bExcludeFromWatcher)
        {

            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... BEGIN REMOVE FILES ", LogActionStatus.Begin, LogActionType.All);

            if (bExcludeFromWatcher)
            {
                // This runs before the per-file loop, and outside any try block.
                CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstFilePath);
            }

            foreach (string strFilePath in lstFilePath)
            {

                try
                {
                    _IHashGeneratorPlugin.vAbortFile(strFilePath);
                    _ICompressorBackupPlugin.vAbortFile(strFilePath);

                    try
                    {
                        // The file name is the hash of the full path, plus the original extension,
                        // plus "._GSXML". For example, "C:\d\a.txt" becomes DeDupTempFolderPath +
                        // hash + ".txt._GSXML". The folder setting is concatenated directly, so it
                        // must end with a separator.
                        File.Delete(oSettings._DalvoniaPaths.DeDupTempFolderPath + HashGenerator.sComputeHashForString(strFilePath) + Path.GetExtension(strFilePath) + "._GSXML");
                    }
                    catch (Exception)
                    {

                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + strFilePath, LogActionStatus.Begin, LogActionType.All);
                    }
                    
                    //Delete from icon overlay if its manually watched
                    if (bExcludeFromWatcher)
                    {
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(strFilePath);
                        }
                    }
                    else
                    {
                        CoreStaticMembers.oVersioningManager.ForceUpdateManualWatchEntry(strFilePath);
                    }


                    // Skipped files are keyed by lowercased path, so the removal uses the same
                    // lowercase form.
                    lock (DicSkippedFiles)
                    {
                        if (DicSkippedFiles.ContainsKey(strFilePath.ToLower()))
                        {
                            DicSkippedFiles.Remove(strFilePath.ToLower());
                        }
                    }

                    // Update Backup Chache variables
                    try
                    {
                        // The size is only clamped back to zero when it is negative. The file
                        // count drops by one for each listed file, whether or not that file was in
                        // the cache.
                        if (lBackupCacheSize < 0)
                        {
                            System.Threading.Interlocked.Exchange(ref lBackupCacheSize, 0);
                        }

                        System.Threading.Interlocked.Decrement(ref nBackupCacheFilesCount);
                    }
                    catch
                    { }

                    // When the cache is back under its limit, the event is set to release whatever
                    // is waiting for room.
                    if (!bBackupCachelimitReached(false))
                    {
                        eventCahcelimitReached.Set();
                    }
                }
                catch (Exception ex1)
                {
                    CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :  " + strFilePath + " Exc Message :::  " + ex1.Message, LogActionStatus.Begin, LogActionType.All);
                }
            }

            CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... END REMOVE FILES ", LogActionStatus.Begin, LogActionType.All);
            // The dedup handler is paused here and resumed at the end of the method. The catches
            // in between do not return, so the resume runs even if these steps fail.
            try
            {
                if (oCheckDeDupOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
                    this.oCheckDeDupOnlineHandler.vPause();
                }
                if (oUploadOnlineHandler != null)
                {
                    oUploadOnlineHandler.vAbortFile(lstFilePath);
                }
                if (bExcludeFromWatcher)
                {
                    if (oWatcher != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("DordeLix :::  vAddExcludeFileFilter.... BEGIN REMOVE FILES ", LogActionStatus.Begin, LogActionType.All);

                        oWatcher.vAddExcludeFileFilter(lstFilePath);

                        CoreStaticMembers.ologger.LogToFile("DordeLix :::  vAddExcludeFileFilter.... END REMOVE FILES ", LogActionStatus.Begin, LogActionType.All);
                    }
                }

            }
            catch (Exception ex1)
            {
                CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :    Exc Message :::  " + ex1.Message, LogActionStatus.Begin, LogActionType.All);

            }

            try
            {
                foreach (string s in lstFilePath)
                {
                    try
                    {
                        // This deletes the ".GSXML" file in the backup cache, which is a different
                        // name and folder from the "._GSXML" file in the dedup temp folder deleted
                        // in the first loop.
                        File.Delete(oSettings._DalvoniaPaths.BackupCacheDirectory + HashGenerator.sComputeHashForString(s) + Path.GetExtension(s) + ".GSXML");
                    }
                    catch (Exception)
                    {

                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the GSXML for the file  :  " + s, LogActionStatus.Begin, LogActionType.All);
                    }

                    try
                    {
                        // This deletes the dedup temp copy itself, which has the hashed name and
                        // original extension but no XML suffix.
                        File.Delete(oSettings._DalvoniaPaths.DeDupTempFolderPath + HashGenerator.sComputeHashForString(s) + Path.GetExtension(s));
                    }
                    catch (Exception)
                    {

                        CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + s, LogActionStatus.Begin, LogActionType.All);
                    }

                }
            }
            catch (Exception) { }

            if (oCheckDeDupOnlineHandler != null)
            {
                this.oCheckDeDupOnlineHandler.vResume();
            }
        }
        /// <summary>
        /// Runs DoBackup synchronously on the BackgroundWorker thread that raised DoWork.
        /// </summary>
        private void OnBackupManager_DoWork(object sender, DoWorkEventArgs e)
        {

            // A CultureInfo built from an empty name is the invariant culture, so formatting and
            // parsing during DoBackup do not depend on the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

            DoBackup();
        }
    }
   
}
