/*
 * Hidden progress form that builds the list of files for a restore on a background thread, either
 * by reloading a saved job from its database or by listing files online, plus versions for
 * date-range restores. StartPopulating runs StartPopulation on a new thread, and completion, error
 * and progress callbacks come back into PopulationComplete, ListDownloadError and
 * PopulationProgress. Success sets the completion flags and posts Close to the form's thread,
 * while errors pass through ErrorHandler. Cancel, closing the form and AbortJob mark the exit code
 * aborted and abort the thread. Callers poll IsRunning, then read GetExitCode, Failed, FailReason
 * and GetFinishedWorker.
 */
namespace Dalvonia
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.IO;
  using System.Security.Permissions;
  using System.Threading;
  using System.Windows.Forms;
  using GMessageBox;
  using Dalvonia.CommonTypes;
  using LanreNor;

    public partial class PopulateFiles : Form
    {
        /// <summary>
        /// Outcome categories reported through ExitCode.ExitError; within this class only
        /// ErrSuccess and ErrAborted are assigned.
        /// </summary>
        public enum PopulationError
        {
            ErrSuccess,
            ErrFailedOnline,
            ErrInvalidArgs,
            ErrAborted
        }

        /// <summary>
        /// Result holder returned by GetExitCode; the form keeps one readonly instance and updates
        /// its ExitError as population finishes, fails or is aborted.
        /// </summary>
        public class ExitCode
        {
            private LanreNor.DalvoniaErrorCodes _OnlineCode;
            public LanreNor.DalvoniaErrorCodes OnlineCode
            {
                get { return _OnlineCode; }
                set { _OnlineCode = value; }
            }

            private PopulationError _ExitErr;
            public PopulationError ExitError
            {
                get { return _ExitErr; }
                set { _ExitErr = value; }
            }
        }

        // this thread is to gather the file paths in bulk
        private RestoreWorkers _RestoreWorker = null;
        /// <summary>
        /// Thread running StartPopulation; AbortJob, the cancel button and FormClosing abort it
        /// only while it is alive.
        /// </summary>
        private Thread _threadPopulate = null;

        // this dictionary will hold file paths to populate
        private Dictionary<string, bool> _itemsToPopulate = new Dictionary<string, bool>();

        //======================================================================
        // this list will hold download items information.
        private readonly List<RestoreFileInfoItem> _DownloadItems = new List<RestoreFileInfoItem>();

        /// <summary>
        /// Account details for the online listing path; SetUserInfo must replace this before
        /// StartPopulating, or the listing uses a default UserInfo.
        /// </summary>
        private GetFilesAndFolders.UserInfo userInfo = new GetFilesAndFolders.UserInfo();

        /// <summary>
        /// Readonly reference, so callers holding the object from GetExitCode see later changes to
        /// ExitError.
        /// </summary>
        private readonly ExitCode _ReturnCode = new ExitCode();

        /// <summary>
        /// Chooses the path in StartPopulation: true reloads the job from its database, false lists
        /// files online.
        /// </summary>
        private readonly bool _bContinueOldRestore;

        /// <summary>
        /// Set when the saved job cannot be read; it makes ErrorHandler end the run as aborted
        /// instead of recording a failure reason.
        /// </summary>
        private bool _bFailIntegrity = false;

        /// <summary>
        /// Once true, FormClosing skips its confirmation prompt and abort steps, so the cancel
        /// button sets it before calling Close.
        /// </summary>
        private bool _bAborted = false;

        /// <summary>
        /// Set with FailReason by ErrorHandler on a non-integrity error; reset only at the start of
        /// StartPopulating.
        /// </summary>
        public bool Failed = false;
        public DalvoniaErrorCodes FailReason = DalvoniaErrorCodes.ErrSuccess;

        /// <summary>
        /// The worker given here is the one StartPopulating hands to the population thread;
        /// bContinueOldRestore is fixed for the form's lifetime.
        /// </summary>
        public PopulateFiles(RestoreWorkers worker, bool bContinueOldRestore = false)
        {
            InitializeComponent();
            InitFormFonts();
            InitView();

            _RestoreWorker = worker;
            _bContinueOldRestore = bContinueOldRestore;
        }

        private void InitView()
        {
            lblProgress.Visible = true;
            lblInfo.Visible = true;
            this.Icon = (Icon)GHelper.GetResourceObject("ICO_RESTORE_MAIN");
            this.Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
            this.lblInfo.Text = GHelper.GetResourceString("RESTORE_POPULATE_INFO", true);
            // Centres the info label horizontally using the client width and the label's current
            // width.
            this.lblInfo.Left = this.ClientRectangle.Width / 2 - this.lblInfo.Width / 2;
            this.lblProgress.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), "0");
            this.btnCancel.Text = GHelper.GetResourceString("ID_CANCEL", true);
        }

        private void InitFormFonts()
        {
            string strfontNormal = GHelper.GetFont();
            lblInfo.Font = new Font(strfontNormal, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            lblProgress.Font = new Font(strfontNormal, 12, FontStyle.Regular, GraphicsUnit.Pixel);
            btnCancel.Font = new Font(strfontNormal, 14, FontStyle.Regular, GraphicsUnit.Pixel, 0);
        }

        //-------------------------------------------------------------------------
        public void StartPopulation(RestoreWorkers ResWrk, bool bCancelPreviousCSJobs = false)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            if (_bContinueOldRestore)
            {
                Boolean res = true;

                // The && short-circuits, so InitCSRestoreJob is called only when no database is
                // connected.
                if (!_RestoreWorker.IsDBConnected && !_RestoreWorker.InitCSRestoreJob(false))
                {
                    CoreStaticMembers.ologger.LogError("Failed to open restore database");
                    res = false;
                }

                if (res)
                {
                    // Subscribed before the reads so the DB reads can report progress counts to
                    // the label.
                    _RestoreWorker.DBFileInfoProgressCbk += PopulationProgress;
                    // Each later read runs only if every earlier one succeeded, so the first
                    // failure skips the rest and leaves res false.
                    res = _RestoreWorker.ReadFileInfoFromDB();

                    if (res)
                        res = _RestoreWorker.ReadDeltaItemsFromDB(); //Read delta chunks

                    if (res)
                        res = _RestoreWorker.ReadChunksItemsFromDB();

                    if (res)
                        res = _RestoreWorker.ReadFinishedItemsFromDB();

                    if (res)
                        res = _RestoreWorker.ReadLastReadyItems(); //Read pieces which were dowloaded but not finished
                }

                // Example: if ReadDeltaItemsFromDB returns false, the chunk, finished and ready
                // reads are skipped, the integrity message is shown when interactive, and
                // _bFailIntegrity is set before completion is reported.
                if (!res)
                {
                    if (Environment.UserInteractive)
                    {
                        MsgBox.Show(GHelper.GetResourceString("IDS_ERR_RESTORE_INTEGRITY", true),
                                    GHelper.GetResourceString("APP_TITLE", true),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1);
                    }
                    _bFailIntegrity = true;
                }

                // With _bFailIntegrity already set, the error code leads through ListDownloadError
                // into the aborted branch of ErrorHandler, so ExitError becomes ErrAborted rather
                // than Failed being set.
                PopulationComplete(!res ? DalvoniaErrorCodes.ErrErrorReadingFromDB : DalvoniaErrorCodes.ErrSuccess, _RestoreWorker);
            }
            else
            {
                MachineInfo mi = new MachineInfo()
                {
                    AccountEmail = userInfo.UserName,
                    AccountPassWord = userInfo.Password,
                    MachineGUID = userInfo.GUID
                };

                Settings s = Settings.GetInstance();
                s.LoadOnlineSettings(mi.AccountEmail, mi.AccountPassWord, mi.MachineGUID, "", "", "");

                //Read version info too, because it's a date range restore
                if (_RestoreWorker.EnableDateRange)
                    pendingVersions = true;

                // Totals are zeroed so a new online listing starts them from nothing.
                _RestoreWorker.nTotalCopySize = 0;
                _RestoreWorker.nTotalDownloadSize = 0;

                populationManager = new ListFilesForDownload();
                populationManager.SetSettings(s);
                // Only the file listing receives the caller's choice to reset earlier cold storage
                // jobs; the versions manager is always given false.
                populationManager.ForceResetCSJobs = bCancelPreviousCSJobs;
                populationManager.eventDownloadListFilesComplete += PopulationComplete;
                populationManager.eventDownloadListFilesProgress += PopulationProgress;
                populationManager.eventDownloadListFilesError += ListDownloadError;
                // pendingVersions is already true here for date-range restores, so a successful
                // file-list completion cannot close the form before the versions arrive.
                populationManager.GetFilesList(mi, _itemsToPopulate, ResWrk, !_RestoreWorker.EnableDateRange); //Only version Abort list if not date range

                if (_RestoreWorker.EnableDateRange)
                {
                    //We will read version info after we read file info
                    var lst = populationManager.GetAbortList();
                    pendingVersions = true;
                    versionsPopulationManager = new ListVersionsForDownload();
                    versionsPopulationManager.SetSettings(s);
                    versionsPopulationManager.SetAbortList(lst);
                    versionsPopulationManager.ForceResetCSJobs = false;
                    // Its completion handler clears pendingVersions before running the shared
                    // completion logic.
                    versionsPopulationManager.eventDownloadListFilesComplete += PopulateVersionsComplete;
                    versionsPopulationManager.eventDownloadListFilesProgress += PopulationProgress;
                    versionsPopulationManager.eventDownloadListFilesError += ListDownloadError;
                    versionsPopulationManager.GetVersionsList(mi, _itemsToPopulate, ResWrk);
                }
            }
        }

        /// <summary>
        /// True only after the continue-old-restore path failed to read the job database.
        /// </summary>
        public bool IsFailIntegrity()
        {
            return _bFailIntegrity;
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public void SetUserInfo(GetFilesAndFolders.UserInfo info)
        {
            userInfo = info;
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public List<RestoreFileInfoItem> GetRestoreItems()
        {
            return _DownloadItems;
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public void SetFilesToPopulate(Dictionary<string, bool> items)
        {
            // Replaces the dictionary reference; both list managers receive whatever dictionary is
            // set when StartPopulation runs.
            _itemsToPopulate = items;
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public void StartPopulating(bool bCacncelPreviousCSJobs = false)
        {
            Failed = false;
            // The lambda reads _RestoreWorker when the thread runs, so StartPopulation gets the
            // same worker as both its parameter and its field.
            _threadPopulate = new Thread(() => StartPopulation(_RestoreWorker, bCacncelPreviousCSJobs));
            // The caller then blocks, checking every 500 ms, until the thread has left the
            // Unstarted state.
            _threadPopulate.Start();
            while ((_threadPopulate.ThreadState & ThreadState.Unstarted) != 0) System.Threading.Thread.Sleep(500);
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public bool IsRunning()
        {
            // bIsDone is set by successful completion, by an integrity abort in ErrorHandler, and
            // by FormClosing.
            return (!bIsDone);
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        private void ErrorHandler(object[] parma)
        {
            // The array carries the error code as its first element, as built by
            // ListDownloadError.
            if (null == parma) return;

            // if this what restore returned

            DalvoniaErrorCodes ret = (DalvoniaErrorCodes)parma[0];
            if (!_bFailIntegrity)
            {
                // This branch leaves bIsDone and the form untouched; the failure shows only
                // through Failed and FailReason.
                FailReason = ret;
                Failed = true;
            }
            else
            {
                //the job's database can't be read (StartPopulation told the user): end as aborted, the caller clears the job;
                //this form's thread pumps no messages, so nothing is invoked on it
                _bAborted = true;
                _ReturnCode.ExitError = PopulationError.ErrAborted;
                bIsDone = true;
            }
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        private void ListDownloadError(LanreNor.DalvoniaErrorCodes code)
        {
            // Wraps the code in an object array to match ErrorHandler's parameter shape.
            object[] ret = new object[] { code };
            ErrorHandler(ret);
        }
        //-------------------------------------------------------------------------

        private void PopulateVersionsComplete(DalvoniaErrorCodes code, RestoreWorkers worker)
        {
            // Cleared first so PopulationComplete does not return early while waiting for
            // versions.
            pendingVersions = false;
            PopulationComplete(code, worker);
        }

        //-------------------------------------------------------------------------
        private void PopulationComplete(DalvoniaErrorCodes ErrCode, RestoreWorkers worker)
        {
            // Runs on whichever thread raised the completion, so closing the form is posted
            // through BeginInvoke rather than called directly.
            if (DalvoniaErrorCodes.ErrSuccess == ErrCode)
            {
                // Example: in a date-range restore the file listing finishes first with
                // pendingVersions true and returns here; the later versions completion clears the
                // flag and finishes the run.
                if (pendingVersions) return;

                _ReturnCode.ExitError = PopulationError.ErrSuccess;
                // The worker passed in carries the state the population built; GetFinishedWorker
                // returns it afterwards.
                _RestoreWorker = worker;
                // the worker was modified when the population process is performed
                // the restore worker is responsible of initializing all restore procedures.
                bPopulationCompleted = true;
            }
            else
            {
                ListDownloadError(ErrCode);
                return;
            }

            bIsDone = true;
            CloseWindowDelegate dlg = new CloseWindowDelegate(CloseWindow);
            // BeginInvoke queues CloseWindow on the form's thread without waiting;
            // bPopulationCompleted is already true, so FormClosing will not prompt.
            this.BeginInvoke(dlg, null);
        }
        //-------------------------------------------------------------------------

        private delegate void CloseWindowDelegate();
        //-------------------------------------------------------------------------
        private void CloseWindow()
        {
            Close();
        }
        //-------------------------------------------------------------------------

        private void FormShown(object sender, EventArgs e)
        {
            // Together with the Load handler and the minimized, taskbar-hidden window settings,
            // this keeps the form off screen.
            this.Visible = false;
        }

        public RestoreWorkers GetFinishedWorker()
        {
            return _RestoreWorker;
        }

        /// <summary>
        /// Stops population from outside the form without closing it; the list manager is told to
        /// abort before the worker is cleared and the thread aborted.
        /// </summary>
        public void AbortJob()
        {
            _bAborted = true;
            _ReturnCode.ExitError = PopulationError.ErrAborted;
            if (_threadPopulate != null && _threadPopulate.IsAlive)
            {
                if (populationManager != null)
                    populationManager.AbortPopulation();

                _RestoreWorker.ClearWorker();
                _threadPopulate.Abort();
            }
        }

        //-------------------------------------------------------------------------
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult res = GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true),
                            GHelper.GetResourceString("APP_TITLE", true),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1);

            // Choosing No leaves population running and the form open.
            if (DialogResult.No == res) return;
            // Set before Close so FormClosing does not ask a second time or repeat the abort
            // steps.
            _bAborted = true;

            // A cold storage job is torn down only when the restore is cold storage and a job ID
            // exists.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                if (!string.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
                {
                    AbortColdStorageJob();
                }
            }

            _ReturnCode.ExitError = PopulationError.ErrAborted;

            if (_threadPopulate != null && _threadPopulate.IsAlive)
            {
                _RestoreWorker.ClearWorker();
                _threadPopulate.Abort();
            }

            this.Close();
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        public ExitCode GetExitCode()
        {
            return _ReturnCode;
        }
        //-------------------------------------------------------------------------

        private delegate void PopulationProgressUpdateDelegate(object[] args);

        //-------------------------------------------------------------------------
        private void PopulationProgress(long Count)
        {
            // Since the form is made invisible at Load and Shown, this returns before any label
            // update unless the form becomes visible again.
            if (!this.Visible) return;

            PopulationProgressUpdateDelegate dlgUpdate =
                new PopulationProgressUpdateDelegate(ProgressUpdate);
            object[] args = new object[] { Count };
            // Invoke waits for the UI thread; the outer array makes the inner one the delegate's
            // single argument. Example: Count 42 becomes {42}, and ProgressUpdate receives {42}.
            Invoke(dlgUpdate, new object[] { args });
        }
        //-------------------------------------------------------------------------

        //-------------------------------------------------------------------------
        private void ProgressUpdate(object[] args)
        {
            if (null == args) return;

            // The cast expects the boxed long placed there by PopulationProgress.
            long Count = (long)args[0];
            lblProgress.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), Count);
        }
        //-------------------------------------------------------------------------

        private delegate void AbortCSJobDelegate();

        //-------------------------------------------------------------------------
        private void AbortColdStorageJob()
        {
            // Called from event handlers, this re-enters itself on the form's thread with Invoke
            // and returns, so the dialog is shown on that thread.
            if (InvokeRequired)
            {
                Invoke(new AbortCSJobDelegate(AbortColdStorageJob));
                return;
            }

            _RestoreWorker.ClearChunkCache();
            AbortCSJob abortDlg = new AbortCSJob();
            abortDlg.SetWorker(_RestoreWorker);
            abortDlg.StartPosition = FormStartPosition.CenterParent;
            // Blocks until the abort dialog closes, so the job directory is deleted only after it
            // has finished.
            abortDlg.ShowDialog();

            Settings s = Settings.GetInstance();
            if (Directory.Exists(s._DalvoniaPaths.CSRestoreJobPath))
            {
                int i = 0;
                bool bSuccess = false;
                // Up to five attempts: each failed empty-and-delete is logged and counted.
                // Example: two failures then a success leave i at 2 and stop the loop; five
                // failures leave bSuccess false.
                do
                {
                    try
                    {
                        PathHelper.EmptyDirectory(s._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(s._DalvoniaPaths.CSRestoreJobPath);
                        bSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", ex);
                        i++;
                    }
                } while (i < 5 && !bSuccess);

                // The registry write happens only when the directory was removed, and its failure
                // is only logged.
                if (bSuccess)
                {
                    try { Policy.WriteRestoreRunCommandInRegistry(true); }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed writing restore run command in registry: " + ex.Message);
                    }
                }
            }
        }
        //-------------------------------------------------------------------------
        private void PopulateFiles_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both a completed population and an abort already handled elsewhere skip the prompt
            // and go straight to marking the form done.
            if (!bPopulationCompleted && !_bAborted)
            {
                DialogResult res = GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true),
                            GHelper.GetResourceString("APP_TITLE", true),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1);

                if (DialogResult.No == res)
                {
                    // Cancel the Closing event from closing the form.
                    e.Cancel = true;
                    return;
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    if (!string.IsNullOrEmpty(_RestoreWorker.sColdStorageJobID))
                    {
                        AbortColdStorageJob();
                    }
                }

                _ReturnCode.ExitError = PopulationError.ErrAborted;

                if (_threadPopulate != null && _threadPopulate.IsAlive)
                {
                    _RestoreWorker.ClearWorker();
                    _threadPopulate.Abort();
                }                
            }

            // Reached whenever the close goes ahead, so IsRunning returns false after any close.
            bIsDone = true;
        }

        private void PopulateFiles_Load(object sender, EventArgs e)
        {
            this.Visible = false;
        }

        /// <summary>
        /// True while a date-range restore still waits for the versions listing; checked by
        /// PopulationComplete.
        /// </summary>
        private bool pendingVersions = false;
        private ListFilesForDownload populationManager = null;
        private ListVersionsForDownload versionsPopulationManager = null;
        /// <summary>
        /// Set only on successful completion; FormClosing uses it to skip the abort prompt.
        /// </summary>
        private bool bPopulationCompleted = false;
        private bool bIsDone = false;
    }
}
