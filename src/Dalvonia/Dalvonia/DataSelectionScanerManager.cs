/*
 * Runs background scans over the user's data categories, one thread per category, and reports what
 * the shared Scanner selects. Start launches either one category's thread or ten at once. Each
 * thread method gets the category's data objects from DalvoniaDataManager, or builds them from a
 * path list, and hands them to SearchDataDirectory. SearchDataDirectory builds ScanOptions per
 * object, drives the Scanner over every file or directory path, then lowers _counter and raises
 * _actionComplete. _counter is raised before threads start and lowered as scans end or are
 * aborted, so IsAllScanersCompleted reads true once it is back at zero. Rules in
 * _autoExcludeAndFiltersPaths, loaded from XML by UpdateFilters and UpdateAutoExclude, are copied
 * into the options of each scan as it begins.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LanreNor;
using System.IO;
using System.Xml;

using Dalvonia.CommonTypes;
using System.Globalization;

namespace Dalvonia
{
    /// <summary>
    /// A wrapper class around the scanner actions, this will open threads to perform
    /// search in the data we have
    /// </summary>
    public class DataSelectionScanerManager
    {
        #region "Data Members"

        /// <summary>
        /// The single Scanner shared by every scan thread; each thread calls CheckFileInclusion or
        /// SearchDirectory on this same instance, and its events are forwarded by the handlers near
        /// the end of the class.
        /// </summary>
        private Scanner dataSelectionScaner;
        /// <summary>
        /// Settings singleton read for file paths, the hidden-file and non-local-drive switches,
        /// the forced block-level extensions and the auto-exclude options.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// Global exclude and filter rules, appended to by UpdateFilters and UpdateAutoExclude and
        /// copied into each scan's ScanOptions in SearchDataDirectory. Entries are only ever added
        /// here, so loading the same XML twice leaves duplicate rules.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();
        //BackGround Collection Thread
        private Thread othread;
        /// <summary>
        /// Together with othread above, which holds the Desktop scan, othread1 to othread11 hold in
        /// order the Photos, Music, Videos, Financial, Office, Books, Bookmarks, Documents, Mail,
        /// FilesFolders and ColdStorage scans, matching the cases in Start and Stop.
        /// </summary>
        private Thread othread1;
        private Thread othread2;
        private Thread othread3;
        private Thread othread4;
        private Thread othread5;
        private Thread othread6;
        private Thread othread7;
        private Thread othread8;
        private Thread othread9;
        private Thread othread10;
        private Thread othread11;
        //CSS Threads
        private Thread othreadCSSDesktop;
        /// <summary>
        /// The CSS threads, including othreadCSSDesktop above, each run DoScanColdSS for one
        /// DalvoniaData category started under DataSelectionType.CSS_SS; Start aborts the previous
        /// thread of a category before replacing it.
        /// </summary>
        private Thread othreadCSSDocs;
        private Thread othreadCSSMail;
        private Thread othreadCSSOffice;
        private Thread othreadCSSPictures;
        private Thread othreadCSSMusic;
        private Thread othreadCSSVideos;
        private Thread othreadCSSBooks;
        private Thread othreadCSSBookmarks;
        private Thread othreadCSSFinc;

        private Dictionary<string, long> _SizeFilter = new Dictionary<string, long>();
        /// <summary>
        /// Number of scans still pending. It is raised before threads start, lowered with
        /// Interlocked as each SearchDataDirectory call ends, and set straight to zero by Stop().
        /// For example, Start() makes it 10, and it returns to 0 after all ten category scans have
        /// finished.
        /// </summary>
        private int _counter = 0;
        /// <summary>
        /// Source of the per-category data objects (paths plus a mask) handed to
        /// SearchDataDirectory.
        /// </summary>
        private DalvoniaDataManager _dalvoniaDataMan = new DalvoniaDataManager();
        #endregion

        #region "Events"
        /// <summary>
        /// Raised on a scan thread when a category finishes, with the category name under the
        /// "DataType" key, and also re-raised for the Scanner's own completion events; no null
        /// check guards the direct raises in this class.
        /// </summary>
        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        public event LanreNor.SharedEvents.ActionProgressDelegate _actionProgress;
        #endregion

        #region "Constructors"

        /// <summary>
        /// Constructor to the data selection manager
        /// </summary>
        public DataSelectionScanerManager(bool isSSColdStorage)
        {
            // Filter rules are loaded first, so _autoExcludeAndFiltersPaths already holds them
            // when a scan starts; a missing filters file simply leaves the list empty.
            UpdateFilters();
            dataSelectionScaner = new Scanner();
            // The forced block-level extensions are copied onto the scanner once, here; later
            // settings changes are not picked up by this instance.
            dataSelectionScaner.BLExts = _settingsObj.GetForcedBlockLevelExts();
            // IsSSColdStorage is static on Scanner, so this value applies to every Scanner, not
            // just the one created above.
            Scanner.IsSSColdStorage = isSSColdStorage;
            // Shares the versioning manager's cached database records with the scanner; if the
            // manager does not exist yet, ForceSetDB can attach them later.
            if (CoreStaticMembers.oVersioningManager != null)//must not be null
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;

            // Scanner events are forwarded through this class's own events, with the error code
            // replaced by Sucess in both handlers.
            dataSelectionScaner._actionComplete += new LanreNor.SharedEvents.ActionCompeleteDelegate(dataSelectionScaner__actionComplete);
            dataSelectionScaner._actionProgress += new LanreNor.SharedEvents.ActionProgressDelegate(dataSelectionScaner__actionProgress);
        }
        #endregion
        #region "Function To Start Data Collection"

        /// Check if all the scan on all data is complete
        public bool IsAllScanersCompleted()
        {
            //we should get out only when everything is
            if (this._counter == 0)
            {
                // Only an exact zero counts as complete; any other value, positive or negative,
                // reads as still running.
                return true;
            }
            return false;
        }
        #region "Stop Scan Fiunctions"
        /// <summary>
        /// Function to stop all the threads that are currently searching
        /// </summary>
        public void Stop()
        {
            // The counter is cleared first because an aborted scan leaves SearchDataDirectory
            // through its ThreadAbortException handler, which does not decrement, so
            // IsAllScanersCompleted reads true at once after this call.
            this._counter = 0;
            if (othread != null)
            {
                // Thread.Abort raises a ThreadAbortException inside the target thread. Unlike
                // AbortScan, these calls neither check IsAlive nor touch the counter, since it was
                // already reset above.
                othread.Abort();
            }
            if (othread1 != null)
            {
                othread1.Abort();
            }
            if (othread2 != null)
            {
                othread2.Abort();
            }
            if (othread3 != null)
            {
                othread3.Abort();
            }
            if (othread4 != null)
            {
                othread4.Abort();
            }
            if (othread5 != null)
            {
                othread5.Abort();
            }
            if (othread6 != null)
            {
                othread6.Abort();
            }
            if (othread7 != null)
            {
                othread7.Abort();
            }
            if (othread8 != null)
            {
                othread8.Abort();
            }
            if (othread9 != null)
            {
                othread9.Abort();
            }
            if (othread10 != null)
            {
                othread10.Abort();
            }
            if (othread11 != null)
            {
                othread11.Abort();
            }
            // The CSS threads are aborted as well, so a full Stop also ends every DoScanColdSS
            // run.
            if (othreadCSSBookmarks != null)
            {
                othreadCSSBookmarks.Abort();
            }
            if (othreadCSSBooks != null)
            {
                othreadCSSBooks.Abort();
            }
            if (othreadCSSDesktop != null)
            {
                othreadCSSDesktop.Abort();
            }
            if (othreadCSSDocs != null)
            {
                othreadCSSDocs.Abort();
            }
            if (othreadCSSFinc != null)
            {
                othreadCSSFinc.Abort();
            }
            if (othreadCSSMail != null)
            {
                othreadCSSMail.Abort();
            }
            if (othreadCSSMusic != null)
            {
                othreadCSSMusic.Abort();
            }
            if (othreadCSSOffice != null)
            {
                othreadCSSOffice.Abort();
            }
            if (othreadCSSPictures != null)
            {
                othreadCSSPictures.Abort();
            }
            if (othreadCSSVideos != null)
            {
                othreadCSSVideos.Abort();
            }
        }
        /// <summary>
        /// Function to stop all the threads that are currently searching
        /// </summary>
        public void Stop(LanreNor.DataSelectionType DataType)
        {
            // Each check both matches the requested type and needs the thread to exist; the work
            // is delegated to AbortScan, which also lowers the counter for a thread that was still
            // running.
            if (othread != null && DataType == LanreNor.DataSelectionType.Desktop)
            {
                AbortScan(othread);
            }
            if (othread1 != null && DataType == LanreNor.DataSelectionType.Photos)
            {
                AbortScan(othread1);
            }
            if (othread2 != null && DataType == LanreNor.DataSelectionType.Music)
            {
                AbortScan(othread2);
            }
            if (othread3 != null && DataType == LanreNor.DataSelectionType.Videos)
            {
                AbortScan(othread3);
            }
            if (othread4 != null && DataType == LanreNor.DataSelectionType.Financial)
            {
                AbortScan(othread4);
            }
            if (othread5 != null && DataType == LanreNor.DataSelectionType.Office)
            {
                AbortScan(othread5);
            }
            if (othread6 != null && DataType == LanreNor.DataSelectionType.Books)
            {
                AbortScan(othread6);
            }
            if (othread7 != null && DataType == LanreNor.DataSelectionType.Bookmarks)
            {
                AbortScan(othread7);
            }
            if (othread8 != null && DataType == LanreNor.DataSelectionType.Documents)
            {
                AbortScan(othread8);
            }
            if (othread9 != null && DataType == LanreNor.DataSelectionType.Mail)
            {
                AbortScan(othread9);
            }
            if (othread10 != null && DataType == LanreNor.DataSelectionType.FilesFolders)
            {
                AbortScan(othread10);
            }
            if (othread11 != null && DataType == LanreNor.DataSelectionType.ColdStorage)
            {
                AbortScan(othread11);
            }
            // CSS_SS stops every CSS category at once; AbortScan handles the null and finished
            // threads among them.
            if (DataType == LanreNor.DataSelectionType.CSS_SS)
            {
                AbortScan(othreadCSSDesktop);
                AbortScan(othreadCSSDocs);
                AbortScan(othreadCSSMail);
                AbortScan(othreadCSSOffice);
                AbortScan(othreadCSSPictures);
                AbortScan(othreadCSSMusic);
                AbortScan(othreadCSSVideos);
                AbortScan(othreadCSSBooks);
                AbortScan(othreadCSSBookmarks);
                AbortScan(othreadCSSFinc);
            }
        }
        private void AbortScan(Thread scanThread)
        {
            // Only a live thread is aborted and counted down: a finished thread has already
            // decremented in SearchDataDirectory, and the abort path there does not decrement, so
            // the count is lowered here instead.
            if (scanThread != null && scanThread.IsAlive)
            {
                scanThread.Abort();
                // Interlocked keeps this decrement atomic with respect to the scan threads that
                // lower the same counter.
                Interlocked.Decrement(ref this._counter);
            }
        }
        #endregion "Stop Scan Fiunctions"
        #region "Scanner Operation"

        public void ForceSetDB()
        {
            // Lets a caller re-attach the versioning manager's cached records after construction,
            // for instance when the manager was still null while the constructor ran.
            if (CoreStaticMembers.oVersioningManager != null)//must not be null
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;

        }

        /// <summary>
        /// Main call to start the collection operation
        /// this function will start 10 asychronous threads to get the data
        /// </summary>
        public void Start()
        {

            // Runs only for the full ten-category scan; the single-category Start overload does
            // not call it.
            Scanner.InitFilesList();
            // The counter is raised by ten before any thread starts, one per thread below, so a
            // thread that finishes early cannot bring it to zero while the others are still being
            // launched.
            Interlocked.Add(ref this._counter, 10);
            // This dictionary is handed to each thread but the category scan methods never read
            // it; one instance is shared by all ten threads.
            Dictionary<string, string> _param1 = new Dictionary<string, string>();
            // FilesFolders and ColdStorage are not part of the full scan; they need a path list
            // and start only through the other Start overload.
            othread = new Thread(new ParameterizedThreadStart(DoScanDesktop));
            othread.Start(_param1);
            othread1 = new Thread(new ParameterizedThreadStart(DoScanPhotos));
            othread1.Start(_param1);
            othread2 = new Thread(new ParameterizedThreadStart(DoScanMusic));
            othread2.Start(_param1);
            othread3 = new Thread(new ParameterizedThreadStart(DoScanVideos));
            othread3.Start(_param1);
            othread4 = new Thread(new ParameterizedThreadStart(DoScanFinancial));
            othread4.Start(_param1);
            othread5 = new Thread(new ParameterizedThreadStart(DoScanOffice));
            othread5.Start(_param1);
            othread6 = new Thread(new ParameterizedThreadStart(DoScanBooks));
            othread6.Start(_param1);
            othread7 = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
            othread7.Start(_param1);
            othread8 = new Thread(new ParameterizedThreadStart(DoScanDocuments));
            othread8.Start(_param1);
            othread9 = new Thread(new ParameterizedThreadStart(DoScanMail));
            othread9.Start(_param1);

        }

        public void Start(LanreNor.DataSelectionType DataType, List<string> FilesFoldersList = null, DalvoniaDataManager.DalvoniaData CSSSdataType = DalvoniaDataManager.DalvoniaData.Null)
        {
            // One pending scan is counted before the thread is created, for the same reason as in
            // Start(); the increment happens for every DataType, including ones that start no
            // thread.
            Interlocked.Increment(ref this._counter);
            // Values are typed object so that the FilesFolders and ColdStorage cases can carry a
            // List<string>, which their thread methods cast back.
            Dictionary<string, object> _param1 = new Dictionary<string, object>();
            switch (DataType)
            {
                case LanreNor.DataSelectionType.Desktop:
                    othread = new Thread(new ParameterizedThreadStart(DoScanDesktop));
                    othread.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Photos:
                    othread1 = new Thread(new ParameterizedThreadStart(DoScanPhotos));
                    othread1.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Music:
                    othread2 = new Thread(new ParameterizedThreadStart(DoScanMusic));
                    othread2.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Videos:
                    othread3 = new Thread(new ParameterizedThreadStart(DoScanVideos));
                    othread3.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Financial:
                    othread4 = new Thread(new ParameterizedThreadStart(DoScanFinancial));
                    othread4.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Office:
                    othread5 = new Thread(new ParameterizedThreadStart(DoScanOffice));
                    othread5.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Books:
                    othread6 = new Thread(new ParameterizedThreadStart(DoScanBooks));
                    othread6.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Bookmarks:
                    othread7 = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
                    othread7.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Documents:
                    othread8 = new Thread(new ParameterizedThreadStart(DoScanDocuments));
                    othread8.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.Mail:
                    othread9 = new Thread(new ParameterizedThreadStart(DoScanMail));
                    othread9.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.FilesFolders:
                    othread10 = new Thread(new ParameterizedThreadStart(DoScanFilesFolders));
                    // DoScanFilesFolders reads the list under this exact key; a null list is
                    // allowed and makes that thread report completion without scanning.
                    _param1.Add("FilesFoldersList", FilesFoldersList);
                    othread10.Start(_param1);
                    break;
                case LanreNor.DataSelectionType.CSS_SS:
                    // For cold-storage SS the category comes from CSSSdataType; only the listed
                    // single categories start a thread, anything else falls to the default case.
                    switch (CSSSdataType)
                    {
                        case DalvoniaDataManager.DalvoniaData.Desktop:
                            // Any earlier thread of the same category is aborted before its field
                            // is overwritten, so at most one thread per CSS category is
                            // referenced; if it was still alive, AbortScan also lowers the
                            // counter.
                            AbortScan(this.othreadCSSDesktop);
                            // The lambda captures CSSSdataType and FilesFoldersList, so
                            // DoScanColdSS receives them directly instead of through a parameter
                            // dictionary.
                            this.othreadCSSDesktop = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSDesktop.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Documents:
                            AbortScan(this.othreadCSSDocs);
                            this.othreadCSSDocs = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSDocs.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Email:
                            AbortScan(this.othreadCSSMail);
                            this.othreadCSSMail = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSMail.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Office:
                            AbortScan(this.othreadCSSOffice);
                            this.othreadCSSOffice = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSOffice.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Music:
                            AbortScan(this.othreadCSSMusic);
                            this.othreadCSSMusic = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSMusic.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Pictures:
                            AbortScan(this.othreadCSSPictures);
                            this.othreadCSSPictures = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSPictures.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Videos:
                            AbortScan(this.othreadCSSVideos);
                            this.othreadCSSVideos = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSVideos.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Books:
                            AbortScan(this.othreadCSSBooks);
                            this.othreadCSSBooks = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSBooks.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Bookmarks:
                            AbortScan(this.othreadCSSBookmarks);
                            this.othreadCSSBookmarks = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSBookmarks.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Financial:
                            AbortScan(this.othreadCSSFinc);
                            this.othreadCSSFinc = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            this.othreadCSSFinc.Start();
                            break;
                        default:
                            break;
                    }
                    break;
                case LanreNor.DataSelectionType.ColdStorage:
                    // Unlike the CSS cases, the previous ColdStorage thread is not aborted; only
                    // the field is replaced.
                    this.othread11 = null;
                    this.othread11 = new Thread(new ParameterizedThreadStart(DoScanColdStorage));
                    // DoScanColdStorage reads the path list under this key.
                    _param1.Add("ColdStorageList", FilesFoldersList);
                    this.othread11.Start(_param1);
                    break;
                default:
                    break;
            }

        }
        private void DoScanColdSS(DalvoniaDataManager.DalvoniaData dataType, List<string> FilesFoldersList = null)
        {
            try
            {
                // size and realSize are shared by every category below, so each
                // SearchDataDirectory call adds to the totals left by the previous one.
                long size = 0;
                long realSize = 0;
                try
                {
                    // dataType is tested as a set of flags, so one call can scan several
                    // categories in sequence. Each category sits in its own try block, so a
                    // failure in one is logged and the next category is still scanned.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Bookmarks) == DalvoniaDataManager.DalvoniaData.Bookmarks)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmarks);
                        // Every cold-storage scan passes ColdStorage as the scan type and the
                        // matching library category as the cold type; the completion event
                        // therefore names ColdStorage for each category.
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Bookmarks);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Bookmarks");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Books) == DalvoniaDataManager.DalvoniaData.Books)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Books);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Books);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Books");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Desktop) == DalvoniaDataManager.DalvoniaData.Desktop)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktop);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Desktop);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Desktop");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Documents) == DalvoniaDataManager.DalvoniaData.Documents)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Documents);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Documents);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Documents");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Email) == DalvoniaDataManager.DalvoniaData.Email)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Email);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Mail);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Email");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Financial) == DalvoniaDataManager.DalvoniaData.Financial)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Financial);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Financial);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Financial");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    // Misc has no matching DataSelectionType and is scanned under FilesFolders as
                    // its cold type.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Misc) == DalvoniaDataManager.DalvoniaData.Misc)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Misc);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.FilesFolders);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Misc");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Music) == DalvoniaDataManager.DalvoniaData.Music)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Music);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Music);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Music");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Office) == DalvoniaDataManager.DalvoniaData.Office)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Office);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Office);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Office");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Pictures) == DalvoniaDataManager.DalvoniaData.Pictures)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Pictures);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Photos);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Photos");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Videos) == DalvoniaDataManager.DalvoniaData.Videos)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.Videos);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Videos");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    // Mobile is likewise scanned under FilesFolders; its log message names iPhone.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Mobile) == DalvoniaDataManager.DalvoniaData.Mobile)
                    {
                        List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Mobile);
                        SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.FilesFolders);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS iPhone");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
                try
                {
                    // The explicit path list is scanned here, either when the None flag test
                    // passes or when no category was given (Null) and a non-empty list was passed.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.None) == DalvoniaDataManager.DalvoniaData.None ||
                            (dataType == DalvoniaDataManager.DalvoniaData.Null && FilesFoldersList != null && FilesFoldersList.Count > 0))
                    {
                        Dictionary<string, object> _param1 = new Dictionary<string, object>();
                        _param1.Add("ColdStorageList", FilesFoldersList);
                        // DoScanColdStorage runs on this same thread rather than a new one, and it
                        // ends with its own SearchDataDirectory call.
                        DoScanColdStorage(_param1);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS files");
                    CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the desktop that have to be collected
        /// </summary>
        private void DoScanDesktop(object _param)
        {
            try
            {
                // An empty culture name gives the invariant culture; each new thread starts with
                // its own culture, so it is set here before the scan formats or parses any text.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                // The size totals are filled by reference during the scan, but their final values
                // are not used after SearchDataDirectory returns.
                long size = 0;
                long realSize = 0;
                // The Desktop data object supplies the paths and mask; SearchDataDirectory does
                // the counting and completion reporting, so this method only adds logging on
                // failure.
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktop);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Desktop, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the photos that have to be collected
        /// </summary>
        private void DoScanPhotos(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Pictures);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Photos, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the music that have to be collected
        /// </summary>
        private void DoScanMusic(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Music);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Music, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the videos that have to be collected
        /// </summary>
        private void DoScanVideos(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Videos, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the financial data that have to be collected
        /// </summary>
        private void DoScanFinancial(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Financial);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Financial, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the office that have to be collected
        /// </summary>
        private void DoScanOffice(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Office);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Office, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the books that have to be collected
        /// </summary>
        private void DoScanBooks(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Books);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Books, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the Internet that have to be collected
        /// </summary>
        private void DoScanBookmarks(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmarks);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Bookmarks, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the documents that have to be collected
        /// </summary>
        private void DoScanDocuments(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Documents);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Documents, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to do the scan for the items in the mail that have to be collected
        /// </summary>
        private void DoScanMail(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Email);
                SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.Mail, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to scan a set of files and folders for a given parametery
        /// </summary>
        private void DoScanFilesFolders(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = new List<DalvoniaDataManager.ZDataObj>();
                // The parameter must be the Dictionary<string, object> built by the
                // single-category Start overload; the Dictionary<string, string> passed by the
                // full Start would fail this cast.
                Dictionary<string, object> _filesdirparam = (Dictionary<string, object>)_param;
                // A null list skips scanning and goes to the else branch; an empty list still
                // reaches SearchDataDirectory, which scans nothing yet decrements and reports
                // completion.
                if (_filesdirparam["FilesFoldersList"] != null)
                {
                    DalvoniaDataManager.ZDataObj zDataobj = new DalvoniaDataManager.ZDataObj();
                    List<DalvoniaDataManager.ZDataObj.ZPath> zpaths = new List<DalvoniaDataManager.ZDataObj.ZPath>();
                    foreach (string filedir in (List<string>)_filesdirparam["FilesFoldersList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath zpath = new DalvoniaDataManager.ZDataObj.ZPath();
                        zpath.stPath = filedir;
                        System.IO.FileAttributes attr;
                        try
                        {
                            // A path whose attributes cannot be read, for example one that does
                            // not exist, is skipped, and the rest of the list is still scanned.
                            attr = System.IO.File.GetAttributes(filedir);
                        }
                        catch { continue; }
                        // The Directory flag decides whether SearchDataDirectory treats the entry
                        // as a single file or as a directory to walk.
                        if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                        {
                            zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.Directory;
                        }
                        else
                        {
                            zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                        }
                        // Every selected folder is walked with its subfolders.
                        zpath.bIncludeSub = true;
                        zpaths.Add(zpath);
                    }
                    // All chosen paths go into one data object, so they share one mask and one
                    // ScanOptions instance in SearchDataDirectory.
                    zDataobj.DataPaths = zpaths;
                    zDataobjs.Add(zDataobj);
                    SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.FilesFolders, ref size, ref realSize);
                }
                else
                {
                    // SearchDataDirectory is not called on this path, so the decrement and
                    // completion event it would raise are done here instead.
                    Interlocked.Decrement(ref this._counter);
                    Dictionary<string, string> dictcollect = new Dictionary<string, string>();
                    dictcollect["DataType"] = LanreNor.DataSelectionType.FilesFolders.ToString();
                    _actionComplete(LanreNor.DalvoniaErrorCodes.Sucess, dictcollect);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Function to scan a set of files and folders for a given parametery
        /// </summary>
        private void DoScanColdStorage(object _param)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                long size = 0;
                long realSize = 0;
                List<DalvoniaDataManager.ZDataObj> zDataobjs = new List<DalvoniaDataManager.ZDataObj>();
                Dictionary<string, object> _filesdirparam = (Dictionary<string, object>)_param;
                // Same flow as DoScanFilesFolders, but the list is read from the ColdStorageList
                // key and the result is reported as ColdStorage.
                if (_filesdirparam["ColdStorageList"] != null)
                {
                    DalvoniaDataManager.ZDataObj zDataobj = new DalvoniaDataManager.ZDataObj();
                    List<DalvoniaDataManager.ZDataObj.ZPath> zpaths = new List<DalvoniaDataManager.ZDataObj.ZPath>();
                    foreach (string filedir in (List<string>)_filesdirparam["ColdStorageList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath zpath = new DalvoniaDataManager.ZDataObj.ZPath();
                        zpath.stPath = filedir;
                        System.IO.FileAttributes attr;
                        try
                        {
                            attr = System.IO.File.GetAttributes(filedir);
                        }
                        catch { continue; }
                        if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                        {
                            zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.Directory;
                        }
                        else
                        {
                            zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                        }
                        zpath.bIncludeSub = true;
                        zpaths.Add(zpath);
                    }
                    zDataobj.DataPaths = zpaths;
                    zDataobjs.Add(zDataobj);
                    // ColdStorage is passed both as the scan type and as the cold type.
                    SearchDataDirectory(zDataobjs, LanreNor.DataSelectionType.ColdStorage, ref size, ref realSize, LanreNor.DataSelectionType.ColdStorage);
                }
                else
                {
                    // With no list the scan still counts as finished, so the counter drops and
                    // listeners get a completion event for ColdStorage.
                    Interlocked.Decrement(ref this._counter);
                    Dictionary<string, string> dictcollect = new Dictionary<string, string>();
                    dictcollect["DataType"] = LanreNor.DataSelectionType.ColdStorage.ToString();
                    _actionComplete(LanreNor.DalvoniaErrorCodes.Sucess, dictcollect);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }
        #endregion "Scanner Operation"
        #endregion

        #region "Thread Scan Notification Handlers"
        void dataSelectionScaner__actionProgress(LanreNor.DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Scanner progress is forwarded with its parameters unchanged, but the error code is
            // always reported as Sucess.
            this._actionProgress(LanreNor.DalvoniaErrorCodes.Sucess, param);
        }

        void dataSelectionScaner__actionComplete(LanreNor.DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // Completion from the Scanner is forwarded the same way, again always as Sucess.
            this._actionComplete(LanreNor.DalvoniaErrorCodes.Sucess, param);
        }
        #endregion "Thread Scan Notification Handlers"

        /// <summary>
        /// function to initiate the search in each relevant directory
        /// </summary>
        private void SearchDataDirectory(List<DalvoniaDataManager.ZDataObj> zDataobjs, LanreNor.DataSelectionType DataType, ref long size, ref long realSize,
            LanreNor.DataSelectionType coldSSType = LanreNor.DataSelectionType.None)
        {
            // Records that this call has already lowered the counter, so the general catch below
            // does not lower it a second time when the completion handler throws.
            bool bCounted = false;
            try
            {
                // A null list is thrown on purpose so the catch below logs it and still decrements
                // and reports completion.
                if (zDataobjs == null)
                {
                    Exception ex = new Exception("zDataObjs is null");
                    throw ex;
                }
                foreach (DalvoniaDataManager.ZDataObj zDataobj in zDataobjs)
                {
                    // A null entry is logged and skipped; the remaining objects are still scanned.
                    if (zDataobj == null)
                    {
                        CoreStaticMembers.ologger.LogError("A data object was null for type: " + DataType.ToString());
                        continue;
                    }
                    // Each data object gets fresh options, so its mask and rules do not carry into
                    // the next object.
                    Scanner.ScanOptions ScanOptions = new Scanner.ScanOptions();
                    // An Inclusive mask becomes the include filter; any other mask type is used as
                    // the exclude filter.
                    if (zDataobj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Inclusive)
                    {
                        ScanOptions.CreateFileFilters(zDataobj.Mask.stMask, null);
                    }
                    else
                    {
                        ScanOptions.CreateFileFilters(null, zDataobj.Mask.stMask);
                    }

                    // Hidden files are skipped unless the configuration allows them.
                    ScanOptions.m_bSkipHidden = !_settingsObj._Configurations.AllowHiddenFiles;
                    ScanOptions.m_bAllowNonLocalDrives = _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup;
                    // The global rules are copied into these options now, so rules added to the
                    // list after this point do not affect this scan.
                    ScanOptions.AddGlobalRules(this._autoExcludeAndFiltersPaths);
                    // The file and failure counts restart for each data object and are not read
                    // after the scan.
                    int iFileCount = 0;
                    int iFailedFiles = 0; ;
                    foreach (DalvoniaDataManager.ZDataObj.ZPath zpath in zDataobj.DataPaths)
                    {
                        // A file path is checked on its own; any other path is treated as a
                        // directory and searched.
                        if (zpath.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.File)
                        {
                            dataSelectionScaner.CheckFileInclusion(DataType, zpath.stPath, ref size, ref realSize, ref iFileCount, ref iFailedFiles, ScanOptions, coldSSType);
                        }
                        else
                        {
                            DirectoryInfo di = new DirectoryInfo(zpath.stPath);
                            // The subfolder switch is set per path on the shared options, so each
                            // directory in the same object uses its own bIncludeSub.
                            ScanOptions.m_bIncludeSub = zpath.bIncludeSub;
                            this.dataSelectionScaner.SearchDirectory(DataType, di, ref size, ref realSize, ref iFileCount, ref iFailedFiles, ScanOptions, 0, false, coldSSType);
                        }
                    }

                }

                // One decrement per call, however many data objects and paths were scanned. An
                // aborted scan leaves through the ThreadAbortException handler, which neither
                // decrements nor raises an event; Stop and AbortScan adjust the counter instead.
                Interlocked.Decrement(ref this._counter);
                bCounted = true;
                Dictionary<string, string> dictcollect = new Dictionary<string, string>();
                dictcollect["DataType"] = DataType.ToString();
                // The completion event carries only the scan type, so cold-storage scans all
                // report ColdStorage.
                _actionComplete(LanreNor.DalvoniaErrorCodes.Sucess, dictcollect);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception while scanning data: " + DataType.ToString());
                CoreStaticMembers.ologger.LogException("Message: ", ex);
                // A failure before the decrement still counts the scan as finished and notifies
                // listeners, with the Sucess code, so waiters are not left blocked.
                if (!bCounted)
                {
                    Interlocked.Decrement(ref this._counter);
                    Dictionary<string, string> dictcollect = new Dictionary<string, string>();
                    dictcollect["DataType"] = DataType.ToString();
                    _actionComplete(LanreNor.DalvoniaErrorCodes.Sucess, dictcollect);
                }
            }
        }

        /// <summary>
        /// Update the filter to exclude directories/file from the scan process
        /// all of these denote un needed data that we don't want
        /// </summary>
        public void UpdateAutoExclude()
        {
            // Nothing is loaded when auto-exclude is disabled; rules from earlier calls stay in
            // the list.
            if (_settingsObj._Configurations.EnableAutoExclude)
            {
                XmlDocument _xamlDoc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the XML are not
                // fetched.
                _xamlDoc.XmlResolver = null;
                // The main auto-exclude file is loaded without an existence check, so a missing
                // file throws out of this method.
                _xamlDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                // Each Data/Item element becomes one rule; the path and type attributes are read
                // without null checks, so every item must carry them.
                foreach (XmlNode itemNode in _xamlDoc.SelectNodes("Data/Item"))
                {
                    Scanner.GlobalRuleObj _GlobalRuleObj = new Scanner.GlobalRuleObj();
                    // Items with an empty path are skipped.
                    string path = itemNode.Attributes["path"].Value.ToString();
                    if (!String.IsNullOrEmpty(path))
                    {
                        _GlobalRuleObj.Path = path;
                        // The includeSub attribute is read only when type is "1"; for any other
                        // type the rule never covers subfolders.
                        if (itemNode.Attributes["type"].Value.ToString() == "1")
                        {
                            _GlobalRuleObj.IncludeSubDir = Convert.ToInt32(itemNode.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                        }
                        else
                        {
                            _GlobalRuleObj.IncludeSubDir = false;
                        }
                        // type 0 becomes a file exclusion and any other number a directory
                        // exclusion. For example, type="1" with includeSub="1" excludes a folder
                        // together with its subfolders.
                        _GlobalRuleObj.RuleType = Convert.ToInt32(itemNode.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.ExcludeFile : Scanner.ExcludeRule.ExcludeDirectory;
                        try
                        {
                            // The mask is optional and is applied with the second argument false;
                            // a failure while applying it is ignored and the rule is still added.
                            if (itemNode.Attributes["mask"] != null && !String.IsNullOrEmpty(itemNode.Attributes["mask"].Value.ToString()))
                            {
                                _GlobalRuleObj.UpdateMask(itemNode.Attributes["mask"].Value.ToString(), false);
                            }
                        }
                        catch { }
                        _autoExcludeAndFiltersPaths.Add(_GlobalRuleObj);
                    }
                }
                // The extra auto-exclude file is optional and is parsed exactly like the main one.
                if (System.IO.File.Exists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    // Loading replaces the document's previous content, so the same XmlDocument
                    // can be reused.
                    _xamlDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                    foreach (XmlNode itemNode in _xamlDoc.SelectNodes("Data/Item"))
                    {
                        Scanner.GlobalRuleObj _GlobalRuleObj = new Scanner.GlobalRuleObj();
                        string path = itemNode.Attributes["path"].Value.ToString();
                        if (!String.IsNullOrEmpty(path))
                        {
                            _GlobalRuleObj.Path = path;
                            if (itemNode.Attributes["type"].Value.ToString() == "1")
                            {
                                _GlobalRuleObj.IncludeSubDir = Convert.ToInt32(itemNode.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                            }
                            else
                            {
                                _GlobalRuleObj.IncludeSubDir = false;
                            }
                            _GlobalRuleObj.RuleType = Convert.ToInt32(itemNode.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.ExcludeFile : Scanner.ExcludeRule.ExcludeDirectory;
                            try
                            {
                                if (itemNode.Attributes["mask"] != null && !String.IsNullOrEmpty(itemNode.Attributes["mask"].Value.ToString()))
                                {
                                    _GlobalRuleObj.UpdateMask(itemNode.Attributes["mask"].Value.ToString(), false);
                                }
                            }
                            catch { }
                            _autoExcludeAndFiltersPaths.Add(_GlobalRuleObj);
                        }
                    }
                }
                //exclude hybrid backup folder
                if (_settingsObj._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(_settingsObj._Configurations.HybridBackupFolder))
                {
                    // When hybrid backup is enabled, its folder and all of its subfolders are
                    // excluded.
                    Scanner.GlobalRuleObj _GlobalRuleObj = new Scanner.GlobalRuleObj();
                    string path = _settingsObj._Configurations.HybridBackupFolder;
                    _GlobalRuleObj.Path = path;
                    _GlobalRuleObj.IncludeSubDir = true;
                    _GlobalRuleObj.RuleType = Scanner.ExcludeRule.ExcludeDirectory;
                    _autoExcludeAndFiltersPaths.Add(_GlobalRuleObj);
                }
                //exclude cache folder
                if (!string.IsNullOrEmpty(_settingsObj._Configurations.CacheFolder))
                {
                    Scanner.GlobalRuleObj _GlobalRuleObj = new Scanner.GlobalRuleObj();
                    string path = _settingsObj._Configurations.CacheFolder;
                    // The cache path is cut at its last backslash, so its parent folder is the one
                    // excluded: "C:\Data\Cache" becomes "C:\Data". A path without a backslash
                    // makes LastIndexOf return -1, and Remove then throws.
                    path = path.Remove(path.LastIndexOf("\\"));
                    _GlobalRuleObj.Path = path;
                    _GlobalRuleObj.IncludeSubDir = true;
                    _GlobalRuleObj.RuleType = Scanner.ExcludeRule.ExcludeDirectory;
                    _autoExcludeAndFiltersPaths.Add(_GlobalRuleObj);
                }
            }
        }
        public void UpdateFilters()
        {
            // No filters file means no filter rules; this runs from the constructor, so any
            // exception here fails construction.
            if (File.Exists(_settingsObj._DalvoniaPaths.FiltersPath))
            {
                XmlDocument _xamlDoc = new XmlDocument();
                _xamlDoc.XmlResolver = null;
                _xamlDoc.Load(_settingsObj._DalvoniaPaths.FiltersPath);
                // Each Filters/Filter element becomes one rule; the Path attribute is read without
                // a null check, so it must be present.
                foreach (XmlNode itemNode in _xamlDoc.SelectNodes("Filters/Filter"))
                {
                    Scanner.GlobalRuleObj _GlobalRuleObj = new Scanner.GlobalRuleObj();
                    string Mask = String.Empty, maskType = String.Empty;
                    bool isRegEx = false;
                    string szSize = String.Empty;
                    DateTime tmDate = DateTime.MinValue;
                    string Name = itemNode.Attributes["Path"].Value.ToString();
                    // Optional attributes are read in one try block; a parse failure, such as a
                    // non-numeric Date, leaves that value and any not yet read at their defaults.
                    try
                    {
                        if (itemNode.Attributes["Mask"] != null)
                        {
                            Mask = itemNode.Attributes["Mask"].Value.ToString();
                        }
                        if (itemNode.Attributes["MaskType"] != null)
                        {
                            maskType = itemNode.Attributes["MaskType"].Value.ToString();
                        }
                        if (itemNode.Attributes["isRegEx"] != null)
                        {
                            // Only "0" means false; any other value, including an empty one, turns
                            // regex matching on.
                            isRegEx = itemNode.Attributes["isRegEx"].Value.ToString() == "0" ? false : true;
                        }
                        // A Size of "0" is treated as no size rule.
                        if (itemNode.Attributes["Size"] != null && itemNode.Attributes["Size"].Value != "0")
                        {
                            szSize = itemNode.Attributes["Size"].Value.ToString();
                        }
                        if (itemNode.Attributes["Date"] != null && itemNode.Attributes["Date"].Value != "0")
                        {
                            // A non-zero Date is read as a Windows file time and converted to
                            // local time; "0" means no date rule.
                            tmDate = DateTime.FromFileTime(Int64.Parse(itemNode.Attributes["Date"].Value.ToString()));
                        }
                    }
                    catch { }

                    if (!String.IsNullOrEmpty(Name))
                    {
                        _GlobalRuleObj.Path = Name;
                        _GlobalRuleObj.IncludeSubDir = true;
                        // Every filter is a directory rule that covers subfolders.
                        _GlobalRuleObj.RuleType = Scanner.ExcludeRule.ExcludeDirectory;
                        if (!String.IsNullOrEmpty(Mask))
                        {
                            _GlobalRuleObj.UpdateMask(Mask, isRegEx);
                        }
                        if (!String.IsNullOrEmpty(maskType))
                        {
                            // MaskType "0" makes the mask inclusive; any other non-empty value
                            // makes it exclusive.
                            _GlobalRuleObj.maskType = maskType == "0" ? Scanner.MaskType.MaskInclusive : Scanner.MaskType.MaskExlusive;
                        }
                        if (!String.IsNullOrEmpty(szSize))
                        {
                            // This parse sits outside the try block, so a Size value that is not a
                            // number throws out of the method.
                            _GlobalRuleObj.SizeRule = Int64.Parse(szSize);
                        }
                        // The time rule is set only when a date was actually parsed, since
                        // MinValue marks "none".
                        if (tmDate > DateTime.MinValue)
                        {
                            _GlobalRuleObj.TimeRule = tmDate;
                        }
                        _autoExcludeAndFiltersPaths.Add(_GlobalRuleObj);
                    }
                }
            }
        }
        private long GetSizeinBytes(long size, string sizeType)
        {
            // Converts a size in the given unit to bytes using powers of 1024; for example, 5 with
            // "MB" gives 5 * 1024 * 1024 = 5242880.
            if (sizeType == "Byte")
            {
                return size;
            }
            else if (sizeType == "KB")
            {
                return size * 1024;
            }
            else if (sizeType == "MB")
            {
                return (size * 1024 * 1024);
            }
            else if (sizeType == "GB")
            {
                return (size * 1024 * 1024 * 1024);
            }
            // An unknown unit, or one in another letter case such as "kb", returns the size
            // unchanged.
            return size;
        }
    }
}
