/*
 * This code sets up the restore window and decides what it shows first. It applies a single
 * configured font family to every control, sizes and titles the form, and chooses the first page
 * when the form is shown. On showing, it either resumes a saved cold-storage restore job or falls
 * back to normal start-up. Resuming reloads the job info and database, checks an alternate
 * destination in a retry loop, wires the worker's events and fills the file list on a background
 * thread. Normal start-up opens the sign-in page, or the browse page with its machine list when a
 * user is already known, unless a remote restore starts instead. A coupled-extensions setting is
 * parsed into _coupledExtensions, which SetCoupledExtension then uses to tick a companion file in
 * the list when one file is picked.
 */
namespace Dalvonia
{
    using GMessageBox;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using Dalvonia;
    using Dalvonia.CommonTypes;
    using Dalvonia.RestoreManager;
    using DalvoniaListViewLib;

    public partial class RestoreForm : Form
    {
        #region Sizing

        /// <summary>
        /// Fonts differ only in size and unit. Calls that pass GraphicsUnit.Pixel size in pixels,
        /// while those without a unit default to points, so equal numbers render at different
        /// sizes: txtPassword at 14 points is larger than lblUserName at 15 pixels.
        /// </summary>
        private void InitFormFonts()
        {
            // The font name is read once so that every control below shares the same family.
            string sFontName = GHelper.GetFont();

            this.myListView1.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.MachinesCBox.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.txtPassword.Font = new Font(sFontName, 14F);
            this.lblUserName.Font = new Font(sFontName, 15F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.txtUserName.Font = new Font(sFontName, 14F);
            this.btnLogin.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.lblPassword.Font = new Font(sFontName, 15F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnAuthBack.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblSignIn.Font = new Font(sFontName, 14F);

            this.lblRestoreTitleAuth.Font = new Font(sFontName, 16F);

            this.lblRestoreOptionsTitle.Font = new Font(sFontName, 16F);

            this.btnRestoreOptionsBack.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnRestoreOptionsNext.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);

            this.panelRestoreOptionsLocation.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.lblRestoreLocation.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnBrowse.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.txtBoxAlteranteLoc.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.rbRestoreOriginal.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.rbRestoreAlternateLocation.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblReplaceOptions.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.rbAlwaysReplace.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.rbDontReplace.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.rbNewOnly.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblReplaceFileInfo.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);

            this.LblRestoreOptions.Font = new Font(sFontName, 14F);

            //Browsing
            this.panelNavServer.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            //SelectAll link
            this.lnkClearAll.Font = new Font(sFontName, 10);
            this.lnkSelectAll.Font = new Font(sFontName, 10);

            this.panelNavServer.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.lblNoItems.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.lblComputerName.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.btnSignInDiff.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.btnBrowserClose.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnRestoreViewNext.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);

            this.lblRestoreTitleBrowse.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            //Progress
            this.panelRestoreProgress.Font = new Font(sFontName, 11F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.panel9.Font = new Font(sFontName, 10F);

            this.lblFailedCount.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblFailedCountTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreSpeed.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreSpeedTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreSize.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreSizeTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoredFilesCount.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoredCountTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblFileNameStatus.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);

            this.lblRestoreStatusTitle.Font = new Font(sFontName, 16F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.btnAbortRestore.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);

            this.lblPanelProgressRestoreTitle.Font = new Font(sFontName, ((float)(16)));

            // The progress percentage uses a fixed "Arial Narrow" bold 22-pixel font instead of
            // sFontName, so it does not follow the configured family; the finished page's
            // percentage label below does the same.
            this.lblRestoreProgress.Font = new System.Drawing.Font("Arial Narrow", 22F, ((System.Drawing.FontStyle)(FontStyle.Bold)), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));

            //Finished
            this.panelRestoreFinished.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.panel14.Font = new Font(sFontName, 10F);

            this.lblRestoreFinishedFailed.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedFailedTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedSpeed.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedSpeedTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedSize.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedSizeTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedRestored.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedRestoredTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedState.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel);

            this.lblRestoreFinishedStatusTitle.Font = new Font(sFontName, 16F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            this.btnFinish.Font = new Font(sFontName, 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblRestoreFinishedPanelTitle.Font = new Font(sFontName, ((float)(16)));
            this.lblFinishProgressPercent.Font = new System.Drawing.Font("Arial Narrow", 22F, ((System.Drawing.FontStyle)(FontStyle.Bold)), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));


            this.btnShowLog.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            //Show Deleted
            this.ckbShowDeleted.Font = new Font(sFontName, 10F);

            //Data Range
            this.lblDateRangeTitle.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.ckbEnableDateRange.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.dateTimePickFrom.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.dateTimePickTo.Font = new Font(sFontName, 12F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.ckbRangeFrom.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.ckbRangeTo.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            //Multi-Thread
            this.ckbMultiThread.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));

            //Restore Options
            this.ckbResOptHybrid.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.txtResOptHybridPath.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.btnHybridBrowse.Font = new Font(sFontName, 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
        }

        /// <summary>
        /// Picks the window size, logs it, and loads the icon and title from resources.
        /// </summary>
        private void InitializeForm()
        {
            #region Resolution Handling
            // Only a 0x0 size counts as unset and is replaced by the _FormWidth/_FormHeight
            // defaults; a size such as 0x500 is kept as it is.
            if (_FormSize.Height == _FormSize.Width && _FormSize.Height == 0)
            {
                _FormSize = new Size(_FormWidth, _FormHeight);
            }

            this.Size = _FormSize;
            #endregion

            // The outer size and the browse panel size are logged after they are applied, so
            // layout problems can be traced from the log.
            CoreStaticMembers.ologger.LogToFile(string.Format("Init... Width:{0}, Height:{1}", Size.Width, Size.Height));
            CoreStaticMembers.ologger.LogToFile(string.Format("Init Panel... Width:{0}, Height:{1}", panelBrowse.Width, panelBrowse.Height));

            Icon = (Icon)GHelper.GetResourceObject("ICO_RESTORE_MAIN"); ;
            Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");

        }

        /// <summary>
        /// Brings a window that was hidden during a remote restore back on screen, sized to the
        /// sign-in panel, and shows either the progress page or the finished page.
        /// </summary>
        public void WakeRemoteRestoreUI()
        {
            Visible = true;
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;

            // Setting Size makes the whole window, borders included, the panel's size, so the
            // client area ends up smaller. The outer-minus-client difference is then added back;
            // for example, a 600x400 panel with 16x39 of borders gives a 616x439 window.
            Size = this.panelAuth.Size;
            int borderWidth = Width - ClientRectangle.Width;
            int borderHeight = Height - ClientRectangle.Height;
            Width += borderWidth;
            Height += borderHeight;

            StartPosition = FormStartPosition.CenterScreen;
            // IsRestoreDone selects the page, so waking the window mid-restore shows live progress
            // and waking it afterwards shows the results.
            if (!IsRestoreDone())
                SetPanelSizeAndDefProps(panelRestoreProgress, true);
            else
                SetPanelSizeAndDefProps(panelRestoreFinished, true);
        }

        /// <summary>
        /// Runs the start-up decision when the form is first shown. The resume attempt comes first
        /// and sets bFailInit when it cannot continue; normal initialisation follows only if
        /// resuming did not happen or failed, and the final block either hides the window again for
        /// a remote restore or refreshes the state.
        /// </summary>
        public void RestoreForm_Shown(object sender, EventArgs e)
        {
            CoreStaticMembers.ologger.LogToFile("Begin load UI");

            bool bFailInit = false;
            // For a remote restore the window is hidden before any page work, so nothing appears
            // while all data is restored.
            if (IsRemoteRestoreInit)//Hide the UI while the restore of all data is being performed
            {
                Hide();
                Visible = false;
            }

            if (ContinueOldCSRestore)
            {
                CoreStaticMembers.ologger.LogToFile("Old CS job found, begin verification process");
                _restoreWorker = new RestoreWorkers();
                // Both steps must succeed. Because && short-circuits, InitCSRestoreJob is not
                // called when loading the saved XML info fails, and either failure leads to the
                // integrity-error branch.
                if (_restoreWorker.LoadCSReastoreInfoFromXml() && _restoreWorker.InitCSRestoreJob(false))
                {

                    CoreStaticMembers.ologger.LogToFile("Info and DB were loaded successfully");
                    // Setting this flag makes the check further down call InitCSDB.
                    _restoreWorker.bIsColdStorageRestore = true;
                    bool bInitSuccess = true;
                    // Only an alternate destination is checked for access; restoring to the
                    // original location skips the check.
                    if (_restoreWorker.Options.RL != RestoreOptions.RestoreLocation.Original)
                    {
                        CoreStaticMembers.ologger.LogToFile("Verifying restore destination accessibility");
                        // The loop repeats while the destination is unreachable and the user picks
                        // Retry. Cancel leaves bInitSuccess false, which sends the method to
                        // normal start-up below.
                        DialogResult userChoice = DialogResult.Retry;
                        do
                        {
                            VerifyRestoreRequirements vfy = new VerifyRestoreRequirements();
                            if (!vfy.IsLocationAccessible(_restoreWorker.Options.sAlternativeLocation, true))
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to access restore destination");
                                bInitSuccess = false;

                                string restorePath = String.Format("{0}: \"{1}\"", GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY"), _restoreWorker.Options.sAlternativeLocation);
                                userChoice = GHelper.GMessageBox(restorePath, GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                            }
                            else
                                bInitSuccess = true;
                        } while (!bInitSuccess && userChoice == DialogResult.Retry);
                    }

                    // A missing download cache folder is logged as an error and recreated. This
                    // runs even when the destination check failed.
                    if (!Directory.Exists(this._restoreWorker.Options.sDownloadCacheFolder))
                    {
                        CoreStaticMembers.ologger.LogError("Download cache location does not exist");
                        CoreStaticMembers.ologger.LogError("Some files might not restore correctly");
                        Directory.CreateDirectory(this._restoreWorker.Options.sDownloadCacheFolder);
                    }

                    // In this branch ContinueOldCSRestore stays true and the job files are kept;
                    // bFailInit alone lets the normal start-up condition below pass.
                    if (!bInitSuccess)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to initialize old CS job, will revert to default mode");
                        bFailInit = true;
                    }
                    else
                    {
                        // The worker's copy, progress, XDelta and chunk events are subscribed
                        // before population starts, so no callback is raised with no listener
                        // attached.
                        _restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
                        _restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
                        _restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
                        _restoreWorker.eventWorkerCopyChunkComplete += new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);

                        if (_restoreWorker.bIsColdStorageRestore)
                        {
                            CoreStaticMembers.ologger.LogToFile("Initializing DB for read/write");
                            InitCSDB();
                        }

                        CoreStaticMembers.ologger.LogToFile("Start populating files from DB");
                        // The progress page is shown first. The file list is then filled from the
                        // database on a separate thread, started with an empty dictionary, so the
                        // UI thread is not blocked.
                        GotoPage(Pages.PageProgress);
                        Thread thPopulation = new Thread(() => StartPopulation(new Dictionary<string, bool>()));
                        thPopulation.Start();
                    }

                }
                else
                {
                    // When the saved job cannot be verified, the worker is cleared and the job
                    // folder is emptied and then deleted; Directory.Delete without the recursive
                    // flag needs an empty directory, hence EmptyDirectory first. Clearing
                    // ContinueOldCSRestore stops this job from being resumed again.
                    CoreStaticMembers.ologger.LogToFile("Could not verify CS job integrity");
                    MsgBox.Show(GHelper.GetResourceString("IDS_ERR_RESTORE_INTEGRITY"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    _restoreWorker.ClearWorker();
                    if (Directory.Exists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
                    {
                        PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                    }

                    ContinueOldCSRestore = false;
                    bFailInit = true;
                }
            }

            // Normal start-up runs when there was nothing to resume or resuming failed, unless a
            // remote restore was requested and StartRemoteRestore returns true. Short-circuiting
            // means StartRemoteRestore is called only when IsRemoteRestoreInit is set; for
            // example, no old job, a remote request and StartRemoteRestore returning false still
            // leads to normal start-up.
            if ((!ContinueOldCSRestore || bFailInit) && !(IsRemoteRestoreInit && StartRemoteRestore()))
            {
                CoreStaticMembers.ologger.LogToFile("No or invalid previous CS job found... doing normal initialization");
                // A null _UserInfo means nobody is signed in. The back button then becomes a
                // "Later" cancel button with Tag 1; otherwise it is a normal Back button with Tag
                // 0, and the Tag records which of the two roles it has.
                if (_UserInfo == null)//fresh login
                {
                    btnAuthBack.Image = (Image)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
                    btnAuthBack.Text = GHelper.GetResourceString("ID_LATER");
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER"));
                    btnAuthBack.Tag = 1;
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);

                }
                else
                {
                    panelAuth.Visible = false;
                    panelBrowse.Visible = true;
                    btnAuthBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
                    btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK");
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK"));
                    btnAuthBack.Tag = 0;
                    GotoPage(Pages.PageBrowse);
                    // The machine list is fetched after the browse page is shown.
                    GetMachines();
                }
            }

            // The window is hidden again in case a page switch above made it visible, and the flag
            // is cleared so it does not stay set for the window's later use.
            if (IsRemoteRestoreInit)
            {
                this.Hide();
                this.Visible = false;
                IsRemoteRestoreInit = false;
            }
            else
            {
                RefreshState();
            }
        }

        /// <summary>
        /// Any exception from LoadFormState is caught and dropped, so the form still opens and the
        /// "Form Load Leave" log line is missing whenever it throws.
        /// </summary>
        private void RestoreForm_Load(object sender, EventArgs e)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Form Load Enter");
                LoadFormState();
                CoreStaticMembers.ologger.LogToFile("Form Load Leave");
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Parses the user setting into groups of related extensions: ';' separates groups and '|'
        /// separates members. For ".raw|.jpg; .nef|.xmp;" the trailing ';' is trimmed, and
        /// TrimStart with an empty array strips the leading space, giving [".raw", ".jpg"] and
        /// [".nef", ".xmp"]. Groups are appended, so calling it twice duplicates them, and a null
        /// setting throws at TrimEnd.
        /// </summary>
        private void LoadCoupledExtesnions()
        {
            string sExts = (string)_settingsObj.GetValue("Restore:CoupledExtensions", Settings.SettingsType.User_Setting);
            string sExts2 = sExts.TrimEnd(new char[] { ';', ' ' }).TrimStart(new char[] { });
            List<string> couples = new List<string>(sExts2.Split(new char[] { ';' }));

            foreach (string _couple in couples)
            {
                string _couple2 = _couple.TrimEnd(new char[] { '|', ' ' }).TrimStart(new char[] { });
                List<string> OneCouple = new List<string>(_couple2.Split(new char[] { '|' }));
                _coupledExtensions.Add(OneCouple);
            }
        }

        /// <summary>
        /// Ticks the list item that shares a file's base name and has a coupled extension; for
        /// example, picking "photo.raw" ticks "photo.jpg" when ".raw" and ".jpg" share a group.
        /// </summary>
        private void SetCoupledExtension(string itemName)
        {
            // Names that are empty or have no dot have no extension to pair and are ignored.
            if (string.IsNullOrEmpty(itemName) || !itemName.Contains("."))//empty or no extension
                return;
            string sCoupledExtension = string.Empty;
            int lExt = itemName.LastIndexOf('.');
            // The extension runs from the last dot and includes it: "a.b.raw" gives ".raw", and
            // "file." gives ".".
            string extnsion = itemName.Substring(lExt, itemName.Length - lExt);
            foreach (List<string> exts in _coupledExtensions)
            {
                // CompareTo is case-sensitive, so ".RAW" does not match a ".raw" entry; if a group
                // lists the extension more than once, the last position wins.
                int iExtPos = -1;

                for (int i = 0; i < (exts.Count); i++)
                    if (extnsion.CompareTo(exts[i]) == 0)
                        iExtPos = i;

                if (iExtPos != -1)
                {
                    // Every other member of a matching group overwrites sCoupledExtension, so with
                    // [".raw", ".jpg", ".xmp"] and ".raw" the result is ".xmp". A later matching
                    // group also overwrites an earlier one.
                    for (int i = 0; i < (exts.Count); i++)
                    {
                        if (i != iExtPos)
                        {
                            sCoupledExtension = exts[i];
                            // A missing dot is added to the companion, but matching above compares
                            // against the dotted extension, so only entries written with the dot
                            // can be matched.
                            if (!sCoupledExtension.StartsWith("."))
                                sCoupledExtension = String.Format(".{0}", sCoupledExtension);
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(sCoupledExtension))
                return;

            // The companion name is the base name plus the coupled extension: "photo.raw" with
            // ".jpg" gives "photo.jpg".
            string sToFind = String.Format("{0}{1}", itemName.Remove(lExt, itemName.Length - lExt), sCoupledExtension);

            // The search stops at the first item whose text matches exactly. ManualCheck is true
            // only while Checked is set, so code reacting to that change can tell this automatic
            // tick apart, and the item's Tag is set to "Manual".
            for (int i = 0; i < myListView1.Items.Count; i++)
            {
                MyListViewItem it = (MyListViewItem)myListView1.Items[i];
                if (it.Text.CompareTo(sToFind) == 0)
                {
                    it.Tag = "Manual";
                    ManualCheck = true;
                    myListView1.Items[i].Checked = true;
                    ManualCheck = false;
                    return;
                }
            }
        }
    }
}
