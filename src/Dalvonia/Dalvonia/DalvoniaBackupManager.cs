using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using JalteTra;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using LanreNor;

namespace Dalvonia
{
    public class DalvoniaBackupManager
    {
        #region Events
        public delegate void HybridReindexProgressDelegate(int Percentage,long totalFiles,long totalSize);
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        /// <summary>
        /// This method is implemented to raise completion event when BackupManager finishes backup successfully
        /// EventHandler
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;

        /// <summary>
        /// This method is implemented to raise error event when BackupManager encounters an error
        /// EventHandler
        /// </summary>
        public event SharedEvents.ActionErrorDelegate _actionError;

        /// <summary>
        /// This method is implemented to raise progress event when any File in queue updates its progress
        /// EventHandler
        /// </summary>
        public event SharedEvents.ActionProgressDelegate _actionProgress;

        public event SharedEvents.BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event SharedEvents.BackupProgressDelegate _BackupProgress;

        public event SharedEvents.ActionCompeleteDelegate _actionOnPendingsComplete;
        public event SharedEvents.UserFlagsUpdate _UserUpdateFlagsComplete;


        public event SharedEvents.CheckCacheDelegate CheckCache;
        #endregion

        #region DataMembers and Declaration

        private BackupScheduler oScheduler;

        private CSEStatus enumCurrentCSEStatus;
        private int nSigFileCount;
        //Init Lock 
        private static object _LogInitLock = new Object();

        #endregion

        public DalvoniaBackupManager()
        {
             InitLogAndSettings();

            //delegates initializaion and definitions
            oScheduler = new BackupScheduler();
            oScheduler._actionError += new SharedEvents.ActionErrorDelegate(oScheduler__actionError);
            oScheduler._actionComplete += new SharedEvents.ActionCompeleteDelegate(oScheduler__actionComplete);
            oScheduler._actionProgress += new SharedEvents.ActionProgressDelegate(oScheduler__actionProgress);
            oScheduler._SendUIStatus += new SharedEvents.BackupManagerSendUIStatusDelegate(oScheduler___SendUIStatus);
            oScheduler._SendBackupProgress += new SharedEvents.BackupProgressDelegate(oScheduler__SendBackupProgress);
            oScheduler._UserFlagsUpdated += new SharedEvents.UserFlagsUpdate(oScheduler__UserFlagsUpdated);
            oScheduler._DeletedFilesFromWebRecievedEvent += new SharedEvents.DeletedFilesFromWebRecieved(oScheduler__DeletedFilesFromWebRecievedEvent);
            oScheduler.CheckCache += new SharedEvents.CheckCacheDelegate(oScheduler_CheckCache);
        }
        /// <summary>
        /// Raises CheckCache only because it doesn't have to do something (yet)
        /// </summary>
        private void oScheduler_CheckCache()
        {
            if (CheckCache != null)
            {
                CheckCache.BeginInvoke(null, null);
            }
        }

        private void oScheduler__DeletedFilesFromWebRecievedEvent(List<String> lstWebDeletedfiles)
        {
            var oDataqueue = new DataQueueHandler(this);
            oDataqueue.AddQueueItem();
        }

        /// <summary>
        /// Updates the UI
        /// </summary>
        /// <param name="nFlags"></param>
        private void oScheduler__UserFlagsUpdated(Int32 nFlags)
        {
            if (_UserUpdateFlagsComplete != null)
                _UserUpdateFlagsComplete(nFlags);
        }

        /// <summary>
        /// saves the state of the icon overlay from memory into the disk 
        /// </summary>
        public void vSaveOvelrayStatePath()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                    CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Stops the Overlay ICON Engine
        /// </summary>
        public void vStopOvelrayEngine()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                    CoreStaticMembers.oIconOverlayhandler.vStopOvelrayEngine();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// This function reloads log settings from dalvonia.settings in case settings changed via registry
        /// </summary>
        public void vReloadLogSettings()
        {
            try
            {
                lock (_LogInitLock)
                {
                    CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;                    
                    CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
                }
            }
            catch
            {

            }
        }

        void oScheduler__SendBackupProgress(BackupProgressInfo oProgressInfo)
        {
            if (_BackupProgress != null)
                _BackupProgress(oProgressInfo);
        }

        public static void InitLogAndSettings(string sLogFileName = "MainLog.txt")
        {
            lock (_LogInitLock)
            {
                try
                {
                    if (CoreStaticMembers.ologger == null && CoreStaticMembers.oSettings == null)
                    {
                        CoreStaticMembers.oSettings = new GlobalSettings();
                        int nKeystatus = CoreStaticMembers.oSettings.nLoadGlobalSettings(sLogFileName);
                        if (nKeystatus == -99)
                        {
                            string sSettingsError = CoreStaticMembers.oSettings.ErrorMessage;
                            CoreStaticMembers.oSettings = null;
                            throw new Exception("Error While Reading Settings Ex Message ::: " + sSettingsError);
                        }

                        CoreStaticMembers.ologger = new Logger("DalvoniaCore", CoreStaticMembers.oSettings.logSettings);
                        CoreStaticMembers.ologger.LogToFile("Log Init");
                        CoreStaticMembers.ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
                        CoreStaticMembers.ologger.LogToFile("Machine Name: " + Environment.MachineName);
                        CoreStaticMembers.ologger.LogToFile("Processor Count: " + Environment.ProcessorCount.ToString());
                        CoreStaticMembers.ologger.LogToFile("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
                        CoreStaticMembers.ologger.LogToFile("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
                        
                        if (Settings.GetInstance().EnableOverlay())
                        {
                            if (CoreStaticMembers.oIconOverlayhandler == null)
                            {
                                try
                                {
                                    CoreStaticMembers.oIconOverlayhandler = new IconOverlyHandler();
                                    CoreStaticMembers.oIconOverlayhandler.vStartIconOvelyEngine(Settings.GetInstance()._DalvoniaPaths.OvelayStateXMLPath);
                                }
                                catch (Exception e)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Error on starting IconOverly ..... " + e.Message, LogActionStatus.Fail, LogActionType.Exception);
                                }
                            }
                        }
                        else
                            CoreStaticMembers.oIconOverlayhandler = null;

                        if (CoreStaticMembers.oCSHandler == null)
                        {
                            CoreStaticMembers.oCSHandler = new CSEHandler();
                        }

                    }
                }
                catch
                {
                    //Do nothing annoying to hear the exception which occures on the box as it is already captured           
                }
            }

        }

        public bool IsBackupInitialized()
        {
            return oScheduler != null && oScheduler.IsBackupInitialized();
        }

        public int GetBackupRunCountSoFar(bool resetCount)
        {
            return oScheduler.GetBackupCountSoFar(resetCount);
        }

        public void SendFailedFiles()
        {
            oScheduler.SendFailedFiles();
        }

        public BackupManagerStatus GetBackupManagerStatus()
        {
            var result = oScheduler.GetBackupManagerStatus();
            CoreStaticMembers.oCurrentBackupManagerState = result;
            return result;
        }
        /// <summary>
        /// Retrives the pending Files  list
        /// </summary>
        /// <returns>List of Pending Files</returns>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            return oScheduler.lstGetPendingFilesList(filter);
        }


        /// <summary>
        /// This method skips a file from pendings until the next version of that file passes exclusion filters
        /// </summary>
        /// <param name="sFilePath"></param>
        public void vSkipFileFromPending(object sFilePath)
        {
            if (oScheduler != null)
                oScheduler.vSkipFileFromPendingList((List<String>)sFilePath);

            if (_actionOnPendingsComplete != null)
                _actionOnPendingsComplete(DalvoniaErrorCodes.DalvoniaOperationSuccess, null); //this is to update the UI for having skiped the item
        }

        /// <summary>
        /// This method passes the deleted files to the backup scheduler
        /// </summary>
        /// <param name="sFilePath"></param>
        public void vPassDeletedFiles(List<String> sFilePath)
        {
            if (oScheduler != null)
                oScheduler.vPassDeletedFiles(sFilePath);
        }

        /// <summary>
        /// This method forcefully removes a file from pendings even if it satisfies backup filters
        /// </summary>
        /// <param name="sFilePath"></param>
        public void vRemoveFileFromPending(object sFilePath)
        {
            if (oScheduler != null)
                oScheduler.vRemoveFileFromBackup((List<String>)sFilePath);

            if (_actionOnPendingsComplete != null)
                _actionOnPendingsComplete(DalvoniaErrorCodes.DalvoniaOperationSuccess, null); //this is to update the UI for having skiped the item
        }

        /// <summary>
        /// This function must be called whenever items are added to the end user cart from UI. The backup manager listens
        /// to any newly iserted items to that cart by using two its internal handler and identify unadded paths by 
        /// internal comparison mechanism. Once items are added , backup manager does check the path of newly 
        /// added items and check their existance in already added paths list. After that those paths without 
        /// duplication are added to backup manager's queue and scheduler starts scanning it and add them if 
        /// their file extensions and other params are satisfy the backup policies 
        /// </summary>
        public void AddQueueItems(Dictionary<string, Dalvonia.BackupManager.ItemType> AddedItems)
        {
            if (oScheduler != null)
                oScheduler.AddQueueItems(AddedItems);
        }

        public void RestartWatcher(bool bForceAddDrives=false)
        {
            if (oScheduler != null)
                oScheduler.RestartWatcher(bForceAddDrives);
        }

        /// <summary>
        /// This method takes a list of removed items from thd end user's backup cart and removes those items 
        /// from the backup policies list as well. After removal of items from backup policies list , backup
        /// manager will start removing the items from backup once the backup service start running.
        /// </summary>
        /// <param name="Items">Removed Items</param>
        /// <param name="AddToAutoExclude">Should Add Removed Item to current Auto exluded list or not</param>
        /// <param name="bRemoveOnline">Should remove the items online as well or not</param>
        public void RemoveItems(Dictionary<string, Dalvonia.Scheduler.ItemType> Items, bool AddToAutoExclude = false, bool bRemoveOnline = true)
        {
            if (oScheduler != null)
                oScheduler.vRemoveFileFromBackup(Items, AddToAutoExclude,bRemoveOnline);
            
            if (_actionOnPendingsComplete != null)
                _actionOnPendingsComplete(DalvoniaErrorCodes.DalvoniaOperationSuccess, null); //this is to update the UI for having skiped the item
        }

        /// <summary>
        /// raised when backup scheduler reports a change in backup scheduler status , scheduler can be in one of the states below :
        /// 1. Scanning       Scheduler is currently scanning for changes
        /// 2. Running        Scheduler is currently backing up data
        /// 3. Sleeping       Scheduler is currently sleeping ( it is used in case of backup interval only )
        /// 4. Finished       Scheduler is finished with backup ( it is used in case of one time backup only )
        /// 5. Paused         Scheduler is paused currently
        /// </summary>
        /// <param name="oBackupStatus">new status</param>
        void oScheduler___SendUIStatus(BackupStatus oBackupStatus)
        {
            if (_SendUIStatus != null)
                _SendUIStatus(oBackupStatus);
            
        }

        void oScheduler__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionProgress != null)
                _actionProgress(errorCode, param);
        }

        void oScheduler__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionComplete != null)
                _actionComplete(errorCode, param);
        }

        void oScheduler__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionError != null)
                _actionError(errorCode, param);
        }

        /// <summary>
        /// This method starts backup scheduler 
        /// Scheduler starts a task here based on the last mode of the backup scheduler 
        /// ( e.g it starts a new scan on each run if last backup wasn't interupted properly , or it 
        /// changes the last mode to interupted to skip existing scanned files at next run )
        /// It can also trigger the backup task to run immediately if user want to run the backup process 
        /// by user interaction
        /// </summary>
        public void vStartBackup(ScanType scanType=ScanType.None)
        {
            try
            {
                //show callstack
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack BEGIN", LogActionStatus.General, LogActionType.General);
                if (Settings.GetInstance()._State == Settings.ActivationState.Deactivated)
                {
                    // refrain from starting backup
                    return;
                }
                var st = new StackTrace();
                var s = String.Empty;
                foreach (var f in st.GetFrames())
                {
                    var method = f.GetMethod();
                    if (!method.Name.Equals("vStartBackup"))
                    {
                        s += String.Format("{0}::{1}", method.ReflectedType != null ? method.ReflectedType.Name : String.Empty, method.Name) + Environment.NewLine;
                    }
                }

                CoreStaticMembers.ologger.LogToFile(s, LogActionStatus.General, LogActionType.General);
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack END", LogActionStatus.General, LogActionType.General);

                if (oScheduler != null)
                {
                      oScheduler.InitializeAndStartBackup(scanType);
                }

                if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                {
                    if (oScheduler != null)
                        // start manual watcher , this watcher will run a task each ( specified time interval from settings ) 
                        oScheduler.vInitializeManualWatcher();
                }
                else
                {
                    // stop manual watcher , if manual watcher already started
                    if (oScheduler != null)
                        oScheduler.vStopManualWatcher();
                }


                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    vStartCESJob(false);
                }
            }
            catch (Exception e)
            {                
                CoreStaticMembers.ologger.LogException("Message: ", e);
            }
        }

        /// <summary>
        /// Starts CSE 
        /// </summary>
        public void vStartCESJob(bool startBackupThread=true)
        {
            try
            {               
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStartCESJob ... BEGIN  ");
                CoreStaticMembers.oCSHandler.vCreateNewGUID();
                oScheduler.eventCompressorSettingsLoaded.WaitOne();
                oScheduler.StopCurrentBackup(true, false);
                oScheduler.vResetCompressorBackupDestination(true, enumCurrentCSEStatus);
                oScheduler.ResumeCurrentBackup(false);
                oScheduler.eventCompressorSettingsLoaded.Set();                
                enumCurrentCSEStatus = CSEStatus.Running;
                if (startBackupThread)
                {
                    if (oScheduler != null)
                    {
                        oScheduler.InitializeAndStartBackup(ScanType.Continue);
                    }
                    if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                    {
                        if (oScheduler != null)
                            // start manual watcher , this watcher will run a task each ( specified time interval from settings ) 
                            oScheduler.vInitializeManualWatcher();
                    }
                    else
                    {
                        // stop manual watcher , if manual watcher already started
                        if (oScheduler != null)
                            oScheduler.vStopManualWatcher();
                    }
                }
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStartCESJob ... END  ");
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaBackupManager ....vStartCESJob ... Ex.Message  ", Ex);
            }
        }

        /// <summary>
        /// Stops CSE job 
        /// </summary>
        public void vStopCESJob()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStopCESJob ... BEGIN  ");
                enumCurrentCSEStatus = CSEStatus.Finalizing;
                oScheduler.StopCurrentBackup(true, true);
                CoreStaticMembers.oCSHandler.CSEFinializingCompleteEvent += new CSEHandler.CSEFinializingComplete(oCSHandler_CSEFinializingCompleteEvent);
                nSigFileCount = 0;
                String sSigFileID;
                foreach (string sFile in Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.CESSignTemp))
                {
                    if (File.Exists(sFile))
                    {
                        string[] sStrings = Path.GetFileName(sFile).Split(new char[] { '_' });
                        sSigFileID = sStrings[1];
                        CoreStaticMembers.oCSHandler.vGenerateCompleteSigXML(sFile, sSigFileID);
                        nSigFileCount++;
                    }
                }
                if (nSigFileCount > 0)
                {
                    CoreStaticMembers.oCSHandler.vUploadSigXMLzToServer(Settings.GetInstance()._DalvoniaPaths.CESSignTemp, nSigFileCount);
                }
                if (nSigFileCount == 0)
                {
                    oCSHandler_CSEFinializingCompleteEvent();
                }
                oScheduler.vResetCompressorBackupDestination(false, CSEStatus.Stopped);                          
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStopCESJob ... END  ");
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaBackupManager ....vStopCESJob ... Ex.Message  ", Ex);
            }
        }
        /// <summary>
        /// event call back function : Dispatches after CSE Finalizes 
        /// </summary>
        void oCSHandler_CSEFinializingCompleteEvent()
        {
            Settings.GetInstance()._DalvoniaCESConfig.CESConfigured = false;
            Settings.GetInstance()._DalvoniaCESConfig.CESDrive = String.Empty;
            Settings.GetInstance()._DalvoniaCESConfig.CESEnabled = false;
            Settings.GetInstance()._DalvoniaCESConfig.CESPass = String.Empty;
            Settings.GetInstance().SaveCESSettings();
            if (oScheduler != null)
            {
                oScheduler.ResumeCurrentBackup(true);
            }
            enumCurrentCSEStatus = CSEStatus.Stopped;
        }
        /// <summary>
        /// Gets the current CSE status 
        /// </summary>
        public CSEStatus enumGetCSEStatus()
        {
            return enumCurrentCSEStatus;
        }


        public void vHandleDeviceChanged(ref Message m)
        {
            if (oScheduler != null)
                oScheduler.vHandleDeviceChange(ref m);
        }


        /// <summary>
        /// This method starts or resumes backup manual watcher (used for backup interval backups)
        /// </summary>
        public void vStartManualWatcherNow()
        {
            if (oScheduler != null)
                oScheduler.vStartManualWatcherNow();
        }

        /// <summary>
        /// This method changes cache destination
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            if (oScheduler != null)
                oScheduler.vChangeBackupCacheDestination();
        }

        /// <summary>
        /// This method pauses backup manager
        /// </summary>
        public void vPauseBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... BEGIN  ", LogActionStatus.Fail, LogActionType.General);
            if (oScheduler != null)
                oScheduler.PauseCurrentBackup();
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... END  ", LogActionStatus.Fail, LogActionType.General);
        }

        /// <summary>
        /// This method resumes backup manager queue ( in case of scan only , it resumes scan mechanism no backup process resumption will be done
        /// and between scans , it resumes backup asap )
        /// </summary>
        public void vResumeBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... BEGIN  ", LogActionStatus.Fail, LogActionType.General);
            if (oScheduler != null)
                oScheduler.ResumeCurrentBackup(false);
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... END  ", LogActionStatus.Fail, LogActionType.General);
        }

        public void VerifyBlockLevelFilesStorage()
        {
            if (oScheduler != null)
                oScheduler.VerifyBlockLevelFilesStorage();
        }
        public void VerifyBlockLevelSingleFileStorage(VersioningInfo info, ColdStorageValidator coldVal)
        {
            if (oScheduler != null)
                oScheduler.VerifyBlockLevelSingleFileStorage(info,coldVal);
        }

        public void DumpPendingFiles()
        {
            if (oScheduler != null)
                oScheduler.DumpPendingFiles();
        }

        /// <summary>
        /// This method permanently aborts running backup 
        /// </summary>
        public void vAbortbackup(bool ErrorAbort = false)
        {
            if (oScheduler != null)
                oScheduler.StopCurrentBackup(ErrorAbort,false);
        }
        /// <summary>
        /// Reload Cold Storage Rules
        /// </summary>
        public void ReloadColdStorageRules()
        {
            if (oScheduler != null)
                oScheduler.ReloadColdStorageRules();
        }

        public void ReloadFilters()
        {
            if (oScheduler != null)
                oScheduler.ReloadFilters();
        }

        /// <summary>
        /// This method checks either a backup is due based on Days of week and specfied time or not
        /// </summary>
        /// <returns>True , if it is due and backup must be started , false otherwise</returns>
        public bool IsRunBackupNow()
        {
            var configs = Settings.GetInstance()._Configurations;
            if (configs.EnableBackupInterval == false)
            {
                var dtTodaysDate = DateTime.Now.Date;
                var dtScheduleStartTime = dtTodaysDate.AddMinutes(configs.ScheduleStartTime);
                var dtScheduleEndTime = configs.ScheduleEndTime > 0 ? dtTodaysDate.AddMinutes(configs.ScheduleEndTime) : DateTime.MaxValue;

                CoreStaticMembers.ologger.LogToFile("Time Origin Today: " + dtTodaysDate.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile("Backup Start Time: " + dtScheduleStartTime.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile("Backup End Time: " + dtScheduleEndTime.ToLongTimeString());

                if (dtScheduleStartTime > dtScheduleEndTime && dtScheduleEndTime != DateTime.MaxValue)
                {
                    if (DateTime.Now < dtScheduleEndTime)
                        dtScheduleStartTime = dtScheduleStartTime.AddDays(-1);
                    else
                        dtScheduleEndTime = dtScheduleEndTime.AddDays(1);
                }

                CoreStaticMembers.ologger.LogToFile("Backup End Time: " + dtScheduleEndTime.ToLongTimeString());
                var dayOfWeek = (DaysOfWeek.enumDaysOfTheWeek)configs.ScheduleDays;
                var dayConditionPassed = false;
                switch (dayOfWeek)
                {
                    case DaysOfWeek.enumDaysOfTheWeek.Friday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Friday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Saturday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Saturday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Sunday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Sunday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Monday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Monday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Tuesday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Tuesday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Wednesday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Wednesday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Thursday:
                        dayConditionPassed = dtTodaysDate.DayOfWeek == DayOfWeek.Thursday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.AllDays:
                        dayConditionPassed = true;
                        break;
                }

                if (dayConditionPassed && DateTime.Now > dtScheduleStartTime && DateTime.Now < dtScheduleEndTime)
                {
                    return true;
                }
                else
                    return false;
            }
            else
                return true;



        }

        public void vStartBackupNow()
        {
            if (oScheduler != null)
                oScheduler.vRunBackupNow();
        }

        public void ReloadExtensionLists()
        {
            if (oScheduler != null)
                oScheduler.ReloadExtensionsList();
        }

        public void vReloadBackupSettings()
        {
         
        }

        public void vChangeCPUMode(bool bUserForce=false)
        {
            var enumCPUMode = CoreStaticMembers.oSettings.CPUMode;
            switch (enumCPUMode)
            {
                case eunmCPUMode.SmartMode:
                    CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
                    break;
                default:
                    CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.SmartMode;
                    break;
            }
            CoreStaticMembers.oSettings.UserForcedCPUMode = bUserForce;
        }

        public eunmCPUMode vGetCurrentCPUMode()
        {
            return CoreStaticMembers.oSettings.CPUMode;
        }

        /// <summary>
        /// Checks weather an index file is misplaced and re-index it
        /// </summary>
        public void ReIndexHybridBackup()
        {
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup Begin");
            if (oScheduler == null)
            {
                CoreStaticMembers.ologger.LogError("Scheduler not initialized.. Aborting");
                return;
            }

            //First Stop Backup
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Aborting Backup");
            var status=GetBackupManagerStatus();
            vAbortbackup(true);
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Backup Aborted");

            oScheduler.HybridReindexProgressEvent -= HybridReindexProgress;
            oScheduler.HybridReindexProgressEvent += HybridReindexProgress;
            CoreStaticMembers.ologger.LogToFile("Starting Re-Index Process");

            oScheduler.ReIndexHybridBackup();
            CoreStaticMembers.ologger.LogToFile("Ending Re-Index Process");
           
            //Backup
            
            vStartBackup();
            switch (status)
            {
                    case BackupManagerStatus.Running:
                    case BackupManagerStatus.Scanning:
                    vStartBackupNow();
                    break;
                    case BackupManagerStatus.Paused:
                    vPauseBackup();
                break;

            }
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup End");
        }
        
        public bool IsAnyItemFailed()
        {
            if (oScheduler == null) return false;
            return oScheduler.IsAnyItemFailed();
        }
        /// <summary>
        /// Stops Current ReIndexing
        /// </summary>
        public void AbortHybridReIndexing()
        {
            if (oScheduler != null)
                oScheduler.AbortHybridReIndexing();
        }

        private void HybridReindexProgress(int Progress, long totalFiles, long totalSize)
        {
            try
            {
                if(HybridReindexProgressEvent!=null)
                    HybridReindexProgressEvent(Progress, totalFiles, totalSize);
            }
            catch(Exception)
            { }
        }

        #region Reauthentication
        private System.Timers.Timer _reauthRetryTimer;
        private System.Timers.Timer _reauthConfirmRetryTimer;
        private ManualResetEvent _reauthSuccess;

        public bool IsLMFRunning()
        {
            return _reauthSuccess != null && !_reauthSuccess.WaitOne(0);
        }

        private void CMFInit()
        {
            try
            {

                CMF handler = new CMF();
                handler.CMFComplete += new CMF.ReauthConfirmCompleteDelegate(CMF_ReauthConfirmComplete);
                handler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(CMF_OnlineHandlerErrorEvent);
                MachineInfo oMachine = new MachineInfo();
                oMachine.bloadMachineInfoFromDisk();
                handler.vSendOnlineHandlerRequest(oMachine);
            }
            catch (Exception e)
            {

            }
        }

        public void LMFInit()
        {
            try
            {
                _reauthSuccess = new ManualResetEvent(false);
                LMF handler = new LMF();
                handler.eventLMFComplete += new LMF.LMFComplete(LMF_eventComplete);
                handler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(LMF_OnlineHandlerErrorEvent);
                MachineInfo oMachine = new MachineInfo();
                oMachine.bloadMachineInfoFromDisk();
                handler.GetFilesList(oMachine);
            }
            catch (Exception e)
            {
                _reauthSuccess = null;
            }
        }

        private void CMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthConfirmRetryTimer != null)
            {
                _reauthConfirmRetryTimer.Stop();
                _reauthConfirmRetryTimer = null;
            }
            _reauthConfirmRetryTimer = new System.Timers.Timer();
            _reauthConfirmRetryTimer.Elapsed += _CMFRetryTimer_Elapsed;
            _reauthConfirmRetryTimer.Interval = 300000;//5*60*1000
            _reauthConfirmRetryTimer.Start();
        }

        void CMF_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            if (code == DalvoniaErrorCodes.DalvoniaOperationSuccess)
            {
                if (_reauthSuccess != null) _reauthSuccess.Set();
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;//last success scan
                Settings.GetInstance().SaveConfig();
            }
            else
            {
                if (_reauthConfirmRetryTimer != null)
                {
                    _reauthConfirmRetryTimer.Stop();
                    _reauthConfirmRetryTimer = null;
                }
                _reauthConfirmRetryTimer = new System.Timers.Timer();
                _reauthConfirmRetryTimer.Elapsed += _CMFRetryTimer_Elapsed;
                _reauthConfirmRetryTimer.Interval = 300000;//5*60*1000
                _reauthConfirmRetryTimer.Start();
            }
        }

        void _CMFRetryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _reauthConfirmRetryTimer.Stop();
            Thread th = new Thread(CMFInit);
            th.Start();
        }

        void LMF_eventComplete(DalvoniaErrorCodes code, Dictionary<string, Dalvonia.Scheduler.ItemType> items)
        {
            if (code == DalvoniaErrorCodes.DalvoniaOperationSuccess)
            {
                RemoveItems(items,false,false);
                Thread th = new Thread(CMFInit);
                th.Start();
            }
            else
            {
                if (_reauthRetryTimer != null) 
                { 
                    _reauthRetryTimer.Stop(); 
                    _reauthRetryTimer = null; 
                }
                _reauthRetryTimer = new System.Timers.Timer();
                _reauthRetryTimer.Elapsed += _LMFRetry_Elapsed;
                _reauthRetryTimer.Interval = 300000;//5*60*1000
                _reauthRetryTimer.Start();
            }
        }

        void _LMFRetry_Elapsed(object sender, ElapsedEventArgs e)
        {
            _reauthRetryTimer.Stop();
            Thread th = new Thread(LMFInit);
            th.Start();
        }

        void LMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthRetryTimer != null) 
            { 
                _reauthRetryTimer.Stop(); 
                _reauthRetryTimer = null; 
            }
            _reauthRetryTimer = new System.Timers.Timer();
            _reauthRetryTimer.Elapsed += _LMFRetry_Elapsed;
            _reauthRetryTimer.Interval = 300000;//5*60*1000
            _reauthRetryTimer.Start();
        }

        #endregion
    }
}
