/*
 * Shows the restore items that failed verification before restore, and lets the user skip some of
 * them, skip all of them, or run verification again. The constructor copies the caller's items
 * into _itemsList, and the Shown event fills the grid, with each row's Tag holding the item's key.
 * Skip and retry run on their own threads. They move keys from _itemsList into _SkippeditemsList
 * or _VerifieditemsList under a lock on _itemsList, then marshal back to the UI thread to rebuild
 * the grid. When the form closes, every key still in _itemsList is added to the skip list. The
 * caller then reads GetVerifiedFiles, GetSkippedFiles and GetFinishedWorker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Dalvonia;

namespace QuavaNix
{
    /// <summary>
    /// Non Restorable Items View Form.
    /// 
    /// This form has Three functions:
    /// A) Shows a list of files that cannot be restored.
    /// B) It gives the ability to skip selected files from being restored.
    /// C) It gives the ability to retry a non-restorable item and re-verify it.
    /// 
    /// This form is reading restore items from Dalvonia.RestoreWorkers and returns
    /// a valid copy of the items (those must be deleted from the restore item list). 
    /// </summary>
    public class NonRestorableItemsDialog : Form
    {

        #region "Private vars"

        /// <summary>
        /// Working set of unresolved items, keyed by restore-item id. Each grid row's Tag holds one
        /// of these keys. Entries leave this dictionary when they are skipped or verify
        /// successfully, and whatever remains at close is moved to the skip list.
        /// </summary>
        private Dictionary<ulong, RestoreWorkers.NonRestorableItems> _itemsList = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>();
        /// <summary>
        /// Ids the caller should drop from the restore list. SkipSelections fills it during the
        /// session, and FormClosing adds every key still left in _itemsList.
        /// </summary>
        private List<ulong> _SkippeditemsList = new List<ulong>();
        /// <summary>
        /// Ids that passed re-verification, paired with the result VerifyFileDownload returned for
        /// them (NoError or PositionMarkerFailure).
        /// </summary>
        private Dictionary<ulong, RestoreWorkers.DownloadVerificationError> _VerifieditemsList = new Dictionary<ulong, RestoreWorkers.DownloadVerificationError>();
        private RestoreWorkers _workers;
        /// <summary>
        /// While true, closing asks for confirmation through IsSkipAllFiles. It is cleared when
        /// there is nothing to show or after Skip All was already confirmed, and the close button
        /// sets it again.
        /// </summary>
        private bool bShowSkipAllPrompt = true;
        /// <summary>
        /// Set once FormClosing accepts the close. The background loops and the UI-state methods
        /// check it so they stop touching the form.
        /// </summary>
        private bool _bFormClosing;

        private Color _ColorButtonBlue = Color.FromArgb(0, 114, 198);
        private Color _ColorButtonDisabled = Color.FromArgb(166, 166, 166);
        private Color _ColorBlueButtonHover = Color.FromArgb(43, 144, 219);

        /// <summary>
        /// Delegates to be invoked on main thread.
        /// </summary>
        WorkingDelegate _workDel;
        /// <summary>
        /// Each delegate is created on the first cross-thread call and reused by every later
        /// Invoke.
        /// </summary>
        IdleDelegate _idleDel;
        PopulateViewDelegate _delPopView;

        /// <summary>
        /// Used to skip and re-verify files.
        /// </summary>
        System.Threading.Thread _skipFilesThread;
        /// <summary>
        /// Each thread is kept so that a second click while it is still alive is ignored instead of
        /// starting a parallel run.
        /// </summary>
        System.Threading.Thread _retryThread;

        #endregion

        #region "Designer vars"

        private IContainer components;
        private Panel pnlMain;
        private Panel panelGridContainer;
        private DataGridView NonRestorableList;
        private Button btnSkipSelection;
        private Button btnSkipAll;
        private Label lblHeader;
        private Panel panel1;
        private Label lblTitle;
        private Button btnRetry;
        private Panel panel3;
        private Button btnClose;
        private DataGridViewTextBoxColumn FileColumn;
        private DataGridViewTextBoxColumn DescriptionColumn;
        private ToolTip toolTip1;
        private Panel pnlLoader;
        private Panel pnlVerifyInner;
        private PictureBox imgLoader;
        private Label lblVerify;
        /// <summary>
        /// The grid's two columns: file path first, error description second, which is the order
        /// PopulateView builds its row arrays in.
        /// </summary>
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn Error;

        #endregion

        #region Form's initialization

        /// <summary>
        /// C'tor, used as the only C'tor.
        /// </summary>
        public NonRestorableItemsDialog(Dictionary<ulong, RestoreWorkers.NonRestorableItems> items, RestoreWorkers restoreWorker)
        {
            // Initialize form's components
            InitializeComponent();
            // Must follow InitializeComponent, because it assigns fonts to controls created there.
            InitFormFonts();

            // InitForm sizes the window from pnlMain's designed size first; only then does
            // SetPanelSizeAndDefProps stretch pnlMain to the resulting client area.
            InitForm();
            SetPanelSizeAndDefProps(pnlMain, bSetVisibility: true, bVisible: true, bSetLocation: true);
            
            InitMain();

            // A new dictionary is built so removing keys here leaves the caller's dictionary
            // untouched. The NonRestorableItems values are the same objects, so a PreRestoreErr
            // set during retry is visible through both.
            if (items != null)
            {
                _itemsList = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>(items);
            }

            // If this is null, _workers stays null and the Shown handler closes the dialog without
            // prompting.
            if (restoreWorker != null)
            {
                _workers = restoreWorker;
            }
        }

        /// <summary>
        /// Initializes form's fonts.
        /// Must be called after initialize form compoenents.
        /// </summary>
        private void InitFormFonts()
        {
            // Every font below is built from this one family name in pixel units, replacing the
            // Arial fonts set in InitializeComponent.
            string sFont = GHelper.GetFont();

            btnClose.Font = new Font(sFont, 18, FontStyle.Regular, GraphicsUnit.Pixel);
            btnRetry.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            btnSkipSelection.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            btnSkipAll.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            
            lblHeader.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            lblTitle.Font = new Font(sFont, 19, FontStyle.Regular, GraphicsUnit.Pixel);
            lblVerify.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel);

            DataGridViewCellStyle dgridStyle = new DataGridViewCellStyle()
            {
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                BackColor = SystemColors.Control,
                Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel),
                ForeColor = Color.Black,
                SelectionBackColor = this._ColorButtonBlue,
                SelectionForeColor = Color.White,
                WrapMode = DataGridViewTriState.True
            };
           
            // Header cells get wrapping text and the blue selection color.
            NonRestorableList.ColumnHeadersDefaultCellStyle = dgridStyle;
            
            // A separate style object is used for rows. It sets only alignment and font, replacing
            // the designer's row style, so row colors fall back to DefaultCellStyle.
            dgridStyle = new DataGridViewCellStyle();
            dgridStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgridStyle.Font = new Font(sFont, 14, FontStyle.Regular, GraphicsUnit.Pixel);

            NonRestorableList.RowsDefaultCellStyle = dgridStyle;
        }

        /// <summary>
        /// Gives the panel the form's client size and optionally moves it to the client origin and
        /// sets its visibility. A null panel is ignored.
        /// </summary>
        private void SetPanelSizeAndDefProps(Panel panel, bool bSetVisibility = true, bool bVisible = true, bool bSetLocation = true)
        {
            if (panel == null)
            {
                return;
            }

            Size targetSize = this.ClientSize;
            panel.Size = targetSize;
            panel.AutoSize = false;

            if (bSetLocation)
            {
                panel.Location = this.ClientRectangle.Location;
            }

            if (bSetVisibility)
            {
                panel.Visible = bVisible;
            }
        }

        /// <summary>
        /// Initializing the form, called after the controls are initialized.
        /// </summary>
        private void InitForm()
        {
            this.Icon = (Icon)GHelper.GetResourceObject("ICO_RESTORE_MAIN");
            this.ShowInTaskbar = true;
            this.Text = GHelper.GetResourceString("APP_TITLE");

            this.Width = this.pnlMain.Width;
            this.Height = this.pnlMain.Height;

            // The difference between window size and client size is the frame thickness. For
            // example, a 650-wide window with a 634-wide client area gives borderWidth 16, so
            // Width becomes 666 and the client area becomes 650 wide.
            int borderHeight = this.Height - this.ClientRectangle.Height;
            int borderWidth = (this.Width - this.ClientRectangle.Width);

            this.Width += borderWidth;
            this.Height += borderHeight;
        }

        /// <summary>
        /// Initializes form's main view panel.
        /// </summary>
        private void InitMain()
        {
            lblTitle.Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");
            lblHeader.Text = GHelper.GetResourceString("IDS_NON_RESTORABLE_HEADER");
            dataGridViewTextBoxColumn1.HeaderText = GHelper.GetResourceString("IDS_FILE_PATH");
            Error.HeaderText = GHelper.GetResourceString("DESC");

            btnSkipSelection.Text = GHelper.GetResourceString("IDS_SKIP_SELECTION");
            btnSkipAll.Text = GHelper.GetResourceString("IDS_SKIP_ALL");
            btnRetry.Text = GHelper.GetResourceString("IDS_RETRY");
            btnClose.Text = GHelper.GetResourceString("ID_LATER");
            btnClose.Image = (Image)GHelper.GetResourceObject("IMG_BACK_SMALL");

            imgLoader.Image = (Image)GHelper.GetResourceObject("RESTORE_LOADER");
            lblVerify.Text = GHelper.GetResourceString("IDS_VERIFYING_LOADER");

            // Skip Selection starts disabled; SetIdleState enables it only when rows are selected.
            btnSkipSelection.Enabled = false;
            btnSkipAll.Enabled = true;
            btnRetry.Enabled = true;
            pnlLoader.Visible = false;

            // Both the loader and the grid sit in panelGridContainer, so they share coordinates.
            // With the grid at (1,1) sized 448x298 and the loader 200x150, Top = 1 + (149 - 75) =
            // 75 and Left = 1 + (224 - 100) = 125.
            pnlLoader.Top = this.NonRestorableList.Top + ((this.NonRestorableList.Height / 2) - (pnlLoader.Height / 2));
            pnlLoader.Left = this.NonRestorableList.Left + ((this.NonRestorableList.Width / 2) - (pnlLoader.Width / 2));
            pnlMain.Top = pnlMain.Left = 0;
        }

        #endregion


        #region "UI Control functions and delegates"

        /// <summary>
        /// Change form to working state.
        /// </summary>
        private void SetWorkingState()
        {
            // After closing has begun, a worker thread's call does nothing, so it never updates
            // controls on a closing form.
            if (_bFormClosing)
            {
                return;
            }

            // From a worker thread, the method re-enters itself on the UI thread through a
            // blocking Invoke, so the worker waits until the controls are updated.
            if (InvokeRequired)
            {
                if (_workDel == null)
                {
                    _workDel = SetWorkingState;
                }

                this.Invoke(_workDel); 
                return;
            }

            // All buttons are disabled and the loader is shown while a skip or retry runs.
            btnClose.Enabled = false;
            btnSkipAll.Enabled = false;
            btnSkipSelection.Enabled = false;
            btnRetry.Enabled = false;

            pnlLoader.Visible = true;
        }

        /// <summary>
        /// Change form back to idle state.
        /// </summary>
        private void SetIdleState()
        {
            if (_bFormClosing)
            {
                return;
            }

            if (InvokeRequired)
            {
                if (_idleDel == null)
                {
                    _idleDel = SetIdleState;
                }

                this.Invoke(_idleDel); 
                return;
            }

            btnClose.Enabled = true;
            btnSkipAll.Enabled = true;
            btnRetry.Enabled = true;
            // Skip Selection is enabled only when something is selected, matching the early return
            // in its click handler.
            btnSkipSelection.Enabled = NonRestorableList.SelectedRows.Count > 0;
            
            pnlLoader.Visible = false;
        }

        /// <summary>
        /// Event that is triggered after the form is shown to the user.
        /// It is used to initialize the form and push the data.
        /// </summary>
        private void NonRestorableItemsDialog_Shown(object sender, EventArgs e)
        {
            // If there are no items or no worker, the dialog closes without asking. FormClosing
            // still moves any keys present into the skip list, so items passed with a null worker
            // all end up skipped.
            if (_itemsList.Count <= 0 || _workers == null) 
            {
                // This form shouldn't have been displayed
                bShowSkipAllPrompt = false;
                this.Close();
                return;
            }

            PopulateView();
            SetIdleState();
        }

        /// <summary>
        /// A codeblock that is called for each item, to populate the viwe.
        /// This is called to initalize the view and after each edit action on the list
        /// - skip selections / reverify.
        /// </summary>
        private void PopulateView()
        {
            // Rebuilds the grid from _itemsList. It can be called from a worker thread, in which
            // case it marshals to the UI thread.
            if (_bFormClosing)
            {
                return;
            }

            if (InvokeRequired)
            {
                if (_delPopView == null)
                {
                    _delPopView = PopulateView;
                }

                this.Invoke(_delPopView); 
                return;
            }

            // This runs on the UI thread here, so the working state applies directly while rows
            // are rebuilt.
            SetWorkingState();



            // Once every item is resolved, the dialog closes without asking, and FormClosing then
            // adds nothing to the skip list.
            if (_itemsList.Count <= 0)
            {
                // No item to show, try to close the form.
                lock ((object)bShowSkipAllPrompt)
                {
                    bShowSkipAllPrompt = false;
                }

                this.Close();
                return;
            }

            // Clear all and refill
            NonRestorableList.Rows.Clear();

            foreach (KeyValuePair<ulong, RestoreWorkers.NonRestorableItems> keyVal in _itemsList)
            {
                // Items with neither a restore location nor a file path are not shown. They stay
                // in _itemsList, though, so they still reach the skip list on close.
                if (!string.IsNullOrEmpty(keyVal.Value.Item.RestoreLocation) || !string.IsNullOrEmpty(keyVal.Value.Item.FilePath))
                {
                    // NoError and PositionMarkerFailure are the same two results RetryVerification
                    // treats as verified, so such items are left out of the grid.
                    if (keyVal.Value.PreRestoreErr != RestoreWorkers.DownloadVerificationError.NoError &&
                        keyVal.Value.PreRestoreErr != RestoreWorkers.DownloadVerificationError.PositionMarkerFailure)
                    {
                        // The first cell shows RestoreLocation when it is set and falls back to
                        // FilePath otherwise. An item with an empty RestoreLocation and FilePath
                        // "a.txt" shows "a.txt".
                        object[] newRow = new object[] {
                        !string.IsNullOrEmpty(keyVal.Value.Item.RestoreLocation) ? keyVal.Value.Item.RestoreLocation : keyVal.Value.Item.FilePath,
                        GetErrorDescription(keyVal.Value.PreRestoreErr),
                    };

                        int iIndex = NonRestorableList.Rows.Add(newRow);
                        // SkipSelections and RetryVerification read this Tag back as a ulong key
                        // into _itemsList.
                        NonRestorableList.Rows[iIndex].Tag = keyVal.Key;
                    }
                }
            }

            SetIdleState();
        }

        /// <summary>
        /// Translates the error id to a user friendly message.
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        private string GetErrorDescription(RestoreWorkers.DownloadVerificationError err)
        {
            // Only two errors have specific texts. Every other value, PositionMarkerFailure
            // included, gets the unknown-error text.
            switch (err)
            {
                case RestoreWorkers.DownloadVerificationError.DestPermissionDenied:
                    {
                        return GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS");
                    }

                case RestoreWorkers.DownloadVerificationError.FileCorrupted:
                    {
                        return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_CORRUPTED");
                    }

                default:
                    {
                        return GHelper.GetResourceString("IDS_ERR_RESTORE_UNKNOWN");
                    }
            }
        }

        /// <summary>
        /// Asks for confirmation before closing and moves the remaining items to the skip list.
        /// </summary>
        private void NonRestorableItemsDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Answering No cancels the close and leaves the dialog open with all lists unchanged.
            lock ((object)bShowSkipAllPrompt)
            {
                if (bShowSkipAllPrompt && !IsSkipAllFiles())
                {
                    e.Cancel = true;
                    return;
                }
            }
            // This flag is set before the lock is taken, so a skip or retry loop that enters the
            // lock afterwards sees it and stops.
            _bFormClosing = true;


            // Fill the skip list
            lock (_itemsList)
            {
                // Keys leave _itemsList whenever they are added to a result list, so no key added
                // here is already in the skip list from SkipSelections.
                _SkippeditemsList.AddRange(_itemsList.Keys);
            }
        }
        #endregion


        #region "Public export functions"

        /// <summary>
        /// Exports the verified files to be added back to the original restore list.
        /// This must be called once after the form is closed.
        /// </summary>
        /// <returns></returns>
        public Dictionary<ulong, RestoreWorkers.DownloadVerificationError> GetVerifiedFiles()
        {
            // Returns the field itself rather than a copy.
            return _VerifieditemsList;
        }

        /// <summary>
        /// Exports the skipped files to be removd from the original restore list.
        /// This must be called once after the form is closed.
        /// </summary>
        /// <returns></returns>
        public List<ulong> GetSkippedFiles()
        {
            return _SkippeditemsList;
        }

        #endregion



        #region "UI Event Handlers"

        /// <summary>
        /// Skip all files; Called when clicked on "Skip all" selection.
        /// VALIDATION: Should not be called while working.
        /// </summary>
        private void btnSkipAll_Click(object sender, EventArgs e)
        {
            // On Yes, the prompt flag is cleared so FormClosing does not ask a second time.
            if (!IsSkipAllFiles()) return;

            lock ((object)bShowSkipAllPrompt)
            {
                bShowSkipAllPrompt = false;
            }
            
            // All other items remains in the _itemsList to be added to the skip list.
            this.Close();
        }

        /// <summary>
        /// Prompt the user to prevent accidental shutdown.
        /// Returns true if the user agrees to skip all files.
        /// </summary>
        /// <returns></returns>
        private bool IsSkipAllFiles()
        {
            // The default button is No, so pressing Enter does not skip. Any result other than No
            // counts as agreement.
            if (GMessageBox.MsgBox.Show(GHelper.GetResourceString("IDS_WAR_RESTORE_SKIP_ALL"),
                GHelper.GetResourceString("IDS_RESTORE_APP_TITLE"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Skip selected files.
        /// </summary>
        private void btnSkipSelection_Click(object sender, EventArgs e)
        {
            if (NonRestorableList.SelectedRows.Count <= 0)
            {
                // Nothing to skip?
                return;
            }

            if (this._skipFilesThread != null && this._skipFilesThread.IsAlive)
            {
                // A thread is already running
                return;
            }

            // The thread reads row Tags from the grid's selected-row collection as it stands when
            // the thread runs.
            this._skipFilesThread = new System.Threading.Thread(() => { SkipSelections(this.NonRestorableList.SelectedRows); });
            this._skipFilesThread.Start();
        }

        /// <summary>
        /// Skip the selected files on the grid.
        /// This is called on a seperate thread and not on the main UI thread.
        /// </summary>
        /// <param name="selectedRows"></param>
        private void SkipSelections(DataGridViewSelectedRowCollection selectedRows)
        {
            // Changes this thread's culture to prevent cross-tread exceptions.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            SetWorkingState();

            // Each selected key moves from _itemsList to the skip list inside one lock. The
            // closing check inside that lock ends the loop once FormClosing has started moving the
            // remaining keys.
            for (int i = 0; i < selectedRows.Count; i++)
            {
                lock (_itemsList)
                {
                    if (_bFormClosing) break;
                    _SkippeditemsList.Add((ulong)selectedRows[i].Tag);
                    _itemsList.Remove((ulong)selectedRows[i].Tag);
                }
            }

            // PopulateView is marshalled to the UI thread and rebuilds the grid without the
            // skipped rows.
            PopulateView();
            SetIdleState();
        }

        /// <summary>
        /// Tries to re-verify all files in the _itemsList.
        /// This can't be called while working.
        /// </summary>
        private void btnRetry_Click(object sender, EventArgs e)
        {
            if (this._retryThread != null && this._retryThread.IsAlive)
            {
                // A thread is already running
                return;
            }

            // Put the RetryVerification in a seprate thread to avoid 
            // Blocking the calling (UI) thread.  
            this._retryThread = new Thread(() => { RetryVerification(this.NonRestorableList.Rows); });
            // Retry covers every row currently in the grid, not only the selected ones.
            this._retryThread.Start();
        }

        /// <summary>
        /// Retry verification of all file, resembles RetryVerifiation (Item item) in RestoreWorkers.
        /// </summary>
        /// <param name="viewRows"></param>
        private void RetryVerification(DataGridViewRowCollection viewRows)
        {
            // Changes this thread's culture to prevent cross-tread exceptions.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            SetWorkingState();

            RestoreWorkers.NonRestorableItems nrItem;
            
            // We check the view items and retry each item.
            for (int i = 0; i < viewRows.Count; i++)
            {
                nrItem = null;
                ulong itemKey = (ulong)viewRows[i].Tag;

                // Rows whose key is no longer in _itemsList are passed over.
                if (_itemsList.TryGetValue(itemKey, out nrItem) && nrItem != null)
                {
                    // The file record is fetched from the worker by id and verified by ref, then
                    // stored back, because verification changes flags on it.
                    RestoreFileInfoItem file = _workers.GetItemInRestoreListByID(itemKey);
                    RestoreWorkers.DownloadVerificationError retryErr = _workers.VerifyFileDownload(ref file);

                    // Updating item in the restore list because VerifyFileDownload changes flags in the item object.
                    _workers.AddOrUpdateItemInRestoreList(itemKey, file);

                    // The verification result has already been stored in the worker before the
                    // closing check, so a close that happens mid-loop keeps that update.
                    lock (_itemsList)
                    {
                        if (_bFormClosing) break;
                        // For example, an item that showed FileCorrupted and now returns NoError
                        // moves to the verified list and drops out of the grid. If it returns
                        // DestPermissionDenied instead, it stays with the new text.
                        if (retryErr == RestoreWorkers.DownloadVerificationError.NoError ||
                            retryErr == RestoreWorkers.DownloadVerificationError.PositionMarkerFailure)
                        {
                            // Remove from the list
                            _VerifieditemsList.Add(itemKey, retryErr);
                            _itemsList.Remove(itemKey);
                        } else {
                            // Update the error inside the list.
                            nrItem.PreRestoreErr = retryErr;
                            _itemsList[itemKey] = nrItem;
                        }
                    }
                    
                }
            }

            // The grid is rebuilt so verified items disappear and updated errors show. If none
            // remain, PopulateView closes the dialog.
            PopulateView();
            SetIdleState();
        }

        /// <summary>
        /// Close form event.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            // Re-arms the prompt, so closing asks first; answering No keeps the dialog open.
            lock ((object)bShowSkipAllPrompt)
            {
                bShowSkipAllPrompt = true;
            }
            
            this.Close();
        }

        /// <summary>
        /// Returns the updated version of the RestoreWorkers. This can only be called after form is closed.
        /// </summary>
        /// <returns></returns>
        public RestoreWorkers GetFinishedWorker()
        {
            // Returns the same instance passed to the constructor, which retries update through
            // AddOrUpdateItemInRestoreList.
            return _workers;
        }
        #endregion

        #region "Designer"

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The fonts, texts and window size set here are later replaced by InitFormFonts, InitMain
        /// and InitForm.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NonRestorableItemsDialog));
            DataGridViewCellStyle defaultCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowHeadersCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowsCellStyle = new DataGridViewCellStyle();
            this.pnlMain = new Panel();
            this.panel3 = new Panel();
            this.btnClose = new Button();
            this.btnRetry = new Button();
            this.panelGridContainer = new Panel();
            this.pnlLoader = new Panel();
            this.pnlVerifyInner = new Panel();
            this.imgLoader = new PictureBox();
            this.lblVerify = new Label();
            this.NonRestorableList = new DataGridView();
            this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            this.Error = new DataGridViewTextBoxColumn();
            this.btnSkipSelection = new Button();
            this.btnSkipAll = new Button();
            this.lblHeader = new Label();
            this.panel1 = new Panel();
            this.lblTitle = new Label();
            this.toolTip1 = new ToolTip(this.components);
            this.pnlMain.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panelGridContainer.SuspendLayout();
            this.pnlLoader.SuspendLayout();
            this.pnlVerifyInner.SuspendLayout();
            ((ISupportInitialize)(this.imgLoader)).BeginInit();
            ((ISupportInitialize)(this.NonRestorableList)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = Color.White;
            this.pnlMain.Controls.Add(this.panel3);
            this.pnlMain.Controls.Add(this.btnRetry);
            this.pnlMain.Controls.Add(this.panelGridContainer);
            this.pnlMain.Controls.Add(this.btnSkipSelection);
            this.pnlMain.Controls.Add(this.btnSkipAll);
            this.pnlMain.Controls.Add(this.lblHeader);
            this.pnlMain.Controls.Add(this.panel1);
            this.pnlMain.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.pnlMain.ForeColor = Color.FromArgb(51, 51, 51);
            this.pnlMain.Location = new Point(21, 15);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new Size(650, 497);
            this.pnlMain.TabIndex = 6;
            // 
            // panel3
            // 
            this.panel3.BackColor = Color.FromArgb(38, 38, 38);
            this.panel3.Controls.Add(this.btnClose);
            this.panel3.Dock = DockStyle.Bottom;
            this.panel3.Location = new Point(0, 457);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(650, 40);
            this.panel3.TabIndex = 45;
            // 
            // btnClose
            // 
            this.btnClose.BackColor = Color.Transparent;
            this.btnClose.BackgroundImageLayout = ImageLayout.Center;
            this.btnClose.Cursor = Cursors.Hand;
            this.btnClose.Dock = DockStyle.Right;
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatAppearance.MouseDownBackColor = Color.Transparent;
            this.btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 56, 56);
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Arial", 18F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnClose.ForeColor = Color.White;
            this.btnClose.ImageAlign = ContentAlignment.MiddleRight;
            this.btnClose.Location = new Point(538, 0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Padding = new Padding(10, 0, 0, 0);
            this.btnClose.Size = new Size(112, 40);
            this.btnClose.TabIndex = 82;
            this.btnClose.Text = "Close";
            this.btnClose.TextAlign = ContentAlignment.MiddleRight;
            this.btnClose.TextImageRelation = TextImageRelation.TextBeforeImage;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // btnRetry
            // 
            this.btnRetry.BackColor = Color.FromArgb(0, 114, 198);
            this.btnRetry.Cursor = Cursors.Hand;
            this.btnRetry.FlatAppearance.BorderSize = 0;
            this.btnRetry.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 114, 198);
            this.btnRetry.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 144, 219);
            this.btnRetry.FlatStyle = FlatStyle.Flat;
            this.btnRetry.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnRetry.ForeColor = Color.White;
            this.btnRetry.Location = new Point(495, 223);
            this.btnRetry.Name = "btnRetry";
            this.btnRetry.Size = new Size(130, 40);
            this.btnRetry.TabIndex = 44;
            this.btnRetry.Text = "Retry";
            this.btnRetry.UseVisualStyleBackColor = false;
            this.btnRetry.Click += new EventHandler(this.btnRetry_Click);
            // 
            // panelGridContainer
            // 
            this.panelGridContainer.BackColor = Color.Gray;
            this.panelGridContainer.Controls.Add(this.pnlLoader);
            this.panelGridContainer.Controls.Add(this.NonRestorableList);
            this.panelGridContainer.Location = new Point(24, 127);
            this.panelGridContainer.Name = "panelGridContainer";
            this.panelGridContainer.Size = new Size(450, 300);
            this.panelGridContainer.TabIndex = 43;
            // 
            // pnlLoader
            // 
            this.pnlLoader.BackColor = Color.FromArgb(0, 114, 198);
            this.pnlLoader.Controls.Add(this.pnlVerifyInner);
            this.pnlLoader.Location = new Point(125, 85);
            this.pnlLoader.Name = "pnlLoader";
            this.pnlLoader.Size = new Size(200, 150);
            this.pnlLoader.TabIndex = 42;
            // 
            // pnlVerifyInner
            // 
            this.pnlVerifyInner.BackColor = Color.White;
            this.pnlVerifyInner.Controls.Add(this.imgLoader);
            this.pnlVerifyInner.Controls.Add(this.lblVerify);
            this.pnlVerifyInner.Location = new Point(4, 4);
            this.pnlVerifyInner.Name = "pnlVerifyInner";
            this.pnlVerifyInner.Size = new Size(192, 142);
            this.pnlVerifyInner.TabIndex = 0;
            // 
            // imgLoader
            // 
            this.imgLoader.BackgroundImageLayout = ImageLayout.Center;
            this.imgLoader.Location = new Point(56, 8);
            this.imgLoader.Name = "imgLoader";
            this.imgLoader.Size = new Size(80, 80);
            this.imgLoader.SizeMode = PictureBoxSizeMode.CenterImage;
            this.imgLoader.TabIndex = 1;
            this.imgLoader.TabStop = false;
            // 
            // lblVerify
            // 
            this.lblVerify.BackColor = Color.White;
            this.lblVerify.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblVerify.ForeColor = Color.FromArgb(51, 51, 51);
            this.lblVerify.Location = new Point(1, 108);
            this.lblVerify.Name = "lblVerify";
            this.lblVerify.Size = new Size(190, 30);
            this.lblVerify.TabIndex = 0;
            this.lblVerify.Text = "Verifying...";
            this.lblVerify.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // NonRestorableList
            // 
            this.NonRestorableList.AllowUserToAddRows = false;
            this.NonRestorableList.AllowUserToDeleteRows = false;
            this.NonRestorableList.AllowUserToResizeRows = false;
            this.NonRestorableList.BackgroundColor = Color.White;
            this.NonRestorableList.BorderStyle = BorderStyle.None;
            this.NonRestorableList.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            this.NonRestorableList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.NonRestorableList.Columns.AddRange(new DataGridViewColumn[] {
            this.dataGridViewTextBoxColumn1,
            this.Error});
            defaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            defaultCellStyle.BackColor = SystemColors.Window;
            defaultCellStyle.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            defaultCellStyle.ForeColor = Color.FromArgb(51, 51, 51);
            defaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            defaultCellStyle.SelectionForeColor = Color.White;
            defaultCellStyle.WrapMode = DataGridViewTriState.False;
            this.NonRestorableList.DefaultCellStyle = defaultCellStyle;
            this.NonRestorableList.GridColor = Color.White;
            this.NonRestorableList.ImeMode = ImeMode.NoControl;
            this.NonRestorableList.Location = new Point(1, 1);
            this.NonRestorableList.Name = "NonRestorableList";
            this.NonRestorableList.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            rowHeadersCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeadersCellStyle.BackColor = Color.White;
            rowHeadersCellStyle.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            rowHeadersCellStyle.ForeColor = SystemColors.WindowText;
            rowHeadersCellStyle.SelectionBackColor = SystemColors.Highlight;
            rowHeadersCellStyle.SelectionForeColor = SystemColors.HighlightText;
            rowHeadersCellStyle.WrapMode = DataGridViewTriState.True;
            this.NonRestorableList.RowHeadersDefaultCellStyle = rowHeadersCellStyle;
            this.NonRestorableList.RowHeadersVisible = false;
            rowsCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowsCellStyle.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            rowsCellStyle.ForeColor = Color.FromArgb(51, 51, 51);
            rowsCellStyle.SelectionBackColor = SystemColors.Highlight;
            rowsCellStyle.SelectionForeColor = Color.White;
            this.NonRestorableList.RowsDefaultCellStyle = rowsCellStyle;
            this.NonRestorableList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.NonRestorableList.ShowCellErrors = false;
            this.NonRestorableList.ShowEditingIcon = false;
            this.NonRestorableList.ShowRowErrors = false;
            this.NonRestorableList.Size = new Size(448, 298);
            this.NonRestorableList.TabIndex = 41;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.dataGridViewTextBoxColumn1.FillWeight = 50F;
            this.dataGridViewTextBoxColumn1.HeaderText = "File";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // Error
            // 
            this.Error.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Error.FillWeight = 50F;
            this.Error.HeaderText = "Description";
            this.Error.Name = "Error";
            // 
            // btnSkipSelection
            // 
            this.btnSkipSelection.BackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipSelection.Cursor = Cursors.Hand;
            this.btnSkipSelection.FlatAppearance.BorderSize = 0;
            this.btnSkipSelection.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipSelection.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 144, 219);
            this.btnSkipSelection.FlatStyle = FlatStyle.Flat;
            this.btnSkipSelection.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnSkipSelection.ForeColor = Color.White;
            this.btnSkipSelection.Location = new Point(495, 128);
            this.btnSkipSelection.Name = "btnSkipSelection";
            this.btnSkipSelection.Size = new Size(130, 40);
            this.btnSkipSelection.TabIndex = 0;
            this.btnSkipSelection.Text = "Skip Selection";
            this.btnSkipSelection.UseVisualStyleBackColor = false;
            this.btnSkipSelection.Click += new EventHandler(this.btnSkipSelection_Click);
            // 
            // btnSkipAll
            // 
            this.btnSkipAll.BackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipAll.Cursor = Cursors.Hand;
            this.btnSkipAll.FlatAppearance.BorderSize = 0;
            this.btnSkipAll.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipAll.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 144, 219);
            this.btnSkipAll.FlatStyle = FlatStyle.Flat;
            this.btnSkipAll.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.btnSkipAll.ForeColor = Color.White;
            this.btnSkipAll.Location = new Point(495, 176);
            this.btnSkipAll.Name = "btnSkipAll";
            this.btnSkipAll.Size = new Size(130, 40);
            this.btnSkipAll.TabIndex = 1;
            this.btnSkipAll.Text = "Skip All";
            this.btnSkipAll.UseVisualStyleBackColor = false;
            this.btnSkipAll.Click += new EventHandler(this.btnSkipAll_Click);
            // 
            // lblHeader
            // 
            this.lblHeader.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblHeader.ForeColor = Color.FromArgb(51, 51, 51);
            this.lblHeader.Location = new Point(25, 65);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new Size(600, 51);
            this.lblHeader.TabIndex = 1;
            this.lblHeader.Text = "The following files cannot be restored:";
            this.lblHeader.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.FromArgb(51, 51, 51);
            this.panel1.Controls.Add(this.lblTitle);
            this.panel1.ForeColor = Color.White;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(650, 54);
            this.panel1.TabIndex = 0;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.BackColor = Color.Transparent;
            this.lblTitle.Font = new Font("Arial", 19F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.lblTitle.Location = new Point(25, 16);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(130, 22);
            this.lblTitle.TabIndex = 9;
            this.lblTitle.Text = "QuavaNix";
            // 
            // NonRestorableItemsDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(791, 586);
            this.Controls.Add(this.pnlMain);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "NonRestorableItemsDialog";
            this.Text = "NonRestorableItems";
            this.FormClosing += new FormClosingEventHandler(this.NonRestorableItemsDialog_FormClosing);
            this.Shown += new EventHandler(this.NonRestorableItemsDialog_Shown);
            this.pnlMain.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panelGridContainer.ResumeLayout(false);
            this.pnlLoader.ResumeLayout(false);
            this.pnlVerifyInner.ResumeLayout(false);
            ((ISupportInitialize)(this.imgLoader)).EndInit();
            ((ISupportInitialize)(this.NonRestorableList)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        #region "Private classes"
        /// <summary>
        /// Pairs a file path with its description text.
        /// </summary>
        private struct ViewItem
        {
            public string FilePath;
            public string Description;
        }
        #endregion

        #region "Delegates"
        /// <summary>
        /// Parameterless void delegate types matching the UI-state methods, so those methods can be
        /// passed to Control.Invoke.
        /// </summary>
        delegate void IdleDelegate();
        delegate void WorkingDelegate();
        delegate void PopulateViewDelegate();
        #endregion

    }
}
