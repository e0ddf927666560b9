/*
 * Implements the restore window's breadcrumb navigation, scrolling and screen-fit logic, and its
 * constructor. makeNavButtons turns the slash-separated txtPath into a row of clickable labels,
 * each mapped in _navDic to its path prefix. SizeFormToWorkingArea shrinks the form when the
 * screen is smaller than panelAuth and then calls ShowScrollBars. The scroll bars built there
 * drive vsb_ValueChanged, which moves the current page panel. A 2-second System.Timers timer,
 * created last in the constructor, rechecks the primary screen's working area on the UI thread and
 * re-lays out the form when it changes or when there is room to grow again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using QuavaNix;
using Dalvonia;
using Dalvonia.CommonTypes;
using JalteTra;
using DalvoniaListViewLib;


namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Variables

        #region Paints When Mouse Move On Panels

        /// <summary>
        /// Background color used for list and panel items under the mouse.
        /// </summary>
        Color _ItemHoverColor = Color.FromArgb(247, 247, 247);

        #endregion //Paints When Mouse Move On Panels

        /// <summary>
        /// Cache keyed by a 64-bit id; only its declaration is here.
        /// </summary>
        private Dictionary<ulong, CacheItems> _BrowserCache = new Dictionary<ulong, CacheItems>();
        private Dictionary<string, BrowserManage.MachineItem> _machinesList = new Dictionary<string, BrowserManage.MachineItem>();
        private string txtPath = string.Empty;
        private string NextMarker = "";
        /// <summary>
        /// ArrayList holds untyped items, so readers must cast what they take out.
        /// </summary>
        ArrayList _FilesInfo = new ArrayList();
        ArrayList VisitedDirs = new ArrayList();
        int CurrentIndex = -1;
        private int sortColumn = -1;
        /// <summary>
        /// Each breadcrumb label and its trailing "&gt;" arrow map to the same path prefix, so a
        /// click on either resolves to one folder in lnklbl_Click.
        /// </summary>
        private string _sCurrentParentPath = string.Empty;
        //keeps track of navigation panels
        private Dictionary<LinkLabel, string> _navDic = new Dictionary<LinkLabel, string>();

        /// <summary>
        /// Unlike _machinesList, which is keyed by string, this machine map is keyed by a long.
        /// </summary>
        private Dictionary<long, BrowserManage.MachineItem> UserMachines = new Dictionary<long, BrowserManage.MachineItem>();

        //Colors
        Color _ColorButtonBlue = Color.FromArgb(0, 114, 198);
        Color _ColorButtonDisabled = Color.FromArgb(166, 166, 166);
        Color _ColorBlueButtonHover = Color.FromArgb(43, 144, 219);
        Color _ColorButtonBlack = Color.FromArgb(38, 38, 38);
        #endregion
        /// <summary>
        /// The constructor subscribes to this manager's list-complete and error events, so results
        /// come back through the Populate and ListFilesError handlers.
        /// </summary>
        private BrowserManage browserManager = new BrowserManage();

        #region OS Event Handlers

        /// <summary>
        /// Set to false in the constructor before anything else reads it.
        /// </summary>
        public bool IsRemoteRestoreInit { get; set; }

        #endregion

        int _FormWidth = 855;
        int _FormHeight = 675;
        Size _FormSize = new Size(0, 0);
        Point _FormLocation = new Point(0, 0);

        /// <summary>
        /// Rebuilds the breadcrumb from txtPath: a root label first (i = -1), then one label per
        /// non-empty segment, each followed by a silver "&gt;" arrow. For "Docs/Work", the prefixes
        /// stored are "", "Docs/" and "Docs/Work/". Labels are placed left to right by summing the
        /// widths already in _navDic, which includes the arrows. txtPath is cleared inside the
        /// loop, but pathItems was split beforehand, so the loop still visits every segment and
        /// txtPath ends empty.
        /// </summary>
        public void makeNavButtons()
        {
            panelNavServer.Visible = true;
            panelNavServer.Controls.Clear();
            panelNavServer.Width = 800;
            // SetBreadCrumbLocation is called through Invoke, so it runs on the panel's UI thread;
            // it is called again at the end with the final layout.
            panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), pnlLeft.Right, false);
            _navDic.Clear();
            String[] pathItems = txtPath.Split('/');
            string FontName = GHelper.GetFont();
            int breadCrumbRightMostLocation = 0;
            //for browsable folders
            for (int i = -1; i < pathItems.Length; i++)
            {
                // Empty segments from leading, trailing or doubled slashes get no label. fullPath
                // below still includes them, so "A//B" yields "A//B/" for B.
                if (i >= 0 && string.IsNullOrEmpty(pathItems[i])) continue;

                // Each new control starts at the total width of everything already placed.
                int linkLblLoc = 0;
                foreach (LinkLabel ll in _navDic.Keys)
                    linkLblLoc += ll.Width;

                string fullPath = "";
                for (int j = 0; j <= i; j++)
                    fullPath += pathItems[j] + '/';

                //creates link label
                LinkLabel linkLabel = new LinkLabel();                                                               

                // A segment named exactly "Cold Storage" is shown with a localized resource
                // string; the stored path keeps the raw name.
                linkLabel.Text = i == -1 ? GHelper.GetResourceString("BROWSER_BREADCRUMB_ROOT") : 
                                           pathItems[i].CompareTo("Cold Storage") == 0 ? GHelper.GetResourceString("COLD_STORAGE") : pathItems[i];

                linkLabel.Click += new EventHandler(lnklbl_Click);
                linkLabel.AutoSize = true;

                linkLabel.LinkColor = _ColorButtonBlue;
                linkLabel.ActiveLinkColor = _ColorBlueButtonHover;

                linkLabel.Location = new Point(linkLblLoc, 0);
                linkLabel.TabStop = false;
                linkLabel.LinkBehavior = LinkBehavior.HoverUnderline;

                //adds buttons to dic
                _navDic.Add(linkLabel, fullPath);

                //Breadcrumbs
                panelNavServer.Controls.Add(linkLabel);
                linkLabel.BringToFront();
                txtPath = string.Empty;

                // adds navigation arrows
                LinkLabel LinkLabelnavArrow = new LinkLabel();
                LinkLabelnavArrow.Font = new Font(FontName, 14f, FontStyle.Regular, GraphicsUnit.Pixel);
                LinkLabelnavArrow.Text = ">";

                LinkLabelnavArrow.AutoSize = true;
                LinkLabelnavArrow.Click += new EventHandler(lnklbl_Click);
                LinkLabelnavArrow.Location = new Point(linkLblLoc + linkLabel.Width, 0);

                _ = GHelper.GetResourceObject("BROWSER_BREADCRUMB_NAV") as Image;

                LinkLabelnavArrow.LinkBehavior = LinkBehavior.NeverUnderline;
                LinkLabelnavArrow.LinkColor = Color.Silver;
                LinkLabelnavArrow.TabStop = false;

                _navDic.Add(LinkLabelnavArrow, fullPath);
                panelNavServer.Controls.Add(LinkLabelnavArrow);
                // Records the right edge of the last arrow so the overlap check after the loop can
                // use it.
                breadCrumbRightMostLocation = LinkLabelnavArrow.Right;
            }

            panelNavServer.Location = new Point(pnlLeft.Right, panelNavServer.Location.Y);

            pnlLeft.Visible = false;
            // The right panel is shown only when the breadcrumb reaches or passes its left edge.
            pnlRight.Visible = breadCrumbRightMostLocation >= pnlRight.Left;

            panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), pnlLeft.Right, false);
        }
        
        /// <summary>
        /// Matches the list view's background to its enabled state: white when enabled, red when
        /// disabled. The sender must be a MyListView or the cast throws.
        /// </summary>
        private void SetDisabledControlBackColor(object sender, EventArgs e)
        {
            if (((DalvoniaListViewLib.MyListView)sender).Enabled)
                myListView1.BackColor = Color.White;
            else
                myListView1.BackColor = Color.Red;
        }
            
        /// <summary>
        /// Custom accessors store subscribers in the private backing delegate; invoking that field
        /// raises the event.
        /// </summary>
        public event RestoreCompletedDelegate RestoreCompletedEvent
        {
            add { _restoreCompleted += value; }
            remove { _restoreCompleted -= value; }
        }
        public event RestoreStartedDelegate RestoreStartedEvent
        {
            add { _restoreStarted += value; }
            remove { _restoreStarted -= value; }
        }
        public event AbortBackupDelegate eventAbortBackup
        {
            add { _abortBackup += value; }
            remove { _abortBackup -= value; }
        }
        public event ResumeBackupDelegate eventResumeBackup
        {
            add { _resumeBackup += value; }
            remove { _resumeBackup -= value; }
        }

        #region public methods

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-invokes itself through a delegate
        /// that is created once and cached in _delRefresh. On the UI thread it restores the window
        /// from a minimized or maximized state, brings it to the front and asks Windows to give it
        /// foreground focus.
        /// </summary>
        public void RefreshState()
        {
            if (InvokeRequired)
            {
                if (_delRefresh == null)
                {
                    _delRefresh = new RefreshStateDelegate(RefreshState);
                }
                Invoke(_delRefresh, (object[])null);
            }
            else
            {
                WindowState = FormWindowState.Normal;
                BringToFront();
                Focus();
                SetForegroundWindow(this.Handle);
            }
        }

        #endregion

        #region horizontal-vertical scroll handler        
        /// <summary>
        /// Shared ValueChanged handler for both main scroll bars; it moves the current page's panel
        /// by the negative scroll value. For example, vertical value 120 gives Top = -120.
        /// </summary>
        private void vsb_ValueChanged(object sender, EventArgs e)
        {
            ScrollBar vsb = vScrollBarMain;
            ScrollBar hsb = hScrollBarMain;

            if (vsb == null && hsb == null)
                return;

            Panel panel = GetPanel(_CurrentPage);

            if (vsb != null)
            {
                if (vsb.Value == 0)
                {
                    panel.Top = 0;
                }
                else
                {
                    panel.Top = -vsb.Value;
                }

                // When scrolled so the panel's bottom meets the client bottom, the panel is lifted
                // by the horizontal bar's height so its last rows are not hidden under that bar.
                // With a 17-pixel bar, -120 becomes -137.
                if (hsb != null && panel.Bottom == ClientRectangle.Bottom && vsb.Value != 0)
                {
                    panel.Top = panel.Top - hsb.Height;
                }
            }

            if (hsb != null)
            {
                if (hsb.Value == 0)
                {
                    panel.Left = 0;
                }
                else
                {
                    panel.Left = -hsb.Value;
                }

                // Same correction sideways, so the rightmost content is not hidden under the
                // vertical bar.
                if (vsb != null && panel.Right == ClientRectangle.Right && hsb.Value != 0)
                {
                    panel.Left = panel.Left - vsb.Width;
                }
            }

            panel.Refresh();
        }

        #endregion

        #region CheckAreaOnTimer
        /// <summary>
        /// Starts at 0x0, so the first tick while visible always counts as a change and triggers a
        /// full re-layout.
        /// </summary>
        Size _savedWorkingArea = new Size(0, 0);
        DateTime _timerStarted = DateTime.MinValue;
        Size _currentWorkingArea = new Size(0, 0);
        /// <summary>
        /// Stopping and starting restarts the full interval, so calls made in quick succession push
        /// the next check back. The timer object is also the lock shared with the Elapsed handler.
        /// </summary>
        void StartAreaCheckTimer(bool force = false)
        {
            lock (_tWorkingAreaCheck)
            {
                _tWorkingAreaCheck.Stop();
                _tWorkingAreaCheck.Start();
                if (force)
                    _timerStarted = DateTime.Now;
            }
        }

        /// <summary>
        /// Fires on a thread-pool thread. The timer is stopped first so no tick overlaps this work,
        /// and the body runs again on the UI thread through Invoke. A hidden form only reschedules.
        /// Otherwise, a changed working area, or a form smaller than it needs to be, re-initializes
        /// and resizes the form, then saves the new size. The timer is restarted in every case.
        /// </summary>
        private void _tWorkingAreaCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            _tWorkingAreaCheck.Stop();
            if (InvokeRequired)
            {
                Invoke(new WorkAreaCheckDelegate(_tWorkingAreaCheck_Elapsed), new object[] { sender, e });
                return;
            }
            lock (_tWorkingAreaCheck)
            {
                if (!this.Visible)
                {
                    StartAreaCheckTimer();
                    return;
                }
                Size currentWorkingArea = Screen.PrimaryScreen.WorkingArea.Size;
                if (_savedWorkingArea != currentWorkingArea || ForceFormAdjustment(currentWorkingArea))
                {
                    InitializeForm();
                    SizeFormToWorkingArea(currentWorkingArea);
                    RefreshView();
                    // Copies the fields one by one; Size is a value type, so this stores the
                    // current size until the next comparison.
                    _savedWorkingArea.Width = currentWorkingArea.Width;
                    _savedWorkingArea.Height = currentWorkingArea.Height;
                }
                StartAreaCheckTimer();
            }
        }

        /// <summary>
        /// checks whether the size of working area is big enough to ignore fitting form inside of it 
        /// </summary>
        private bool ForceFormAdjustment(Size workingArea)
        {
            // True when the screen is now wider than panelAuth but the form is still narrower than
            // it, meaning an earlier shrink can be undone. With a 1920 working area, 855 for
            // panelAuth and a 780 form, this returns true.
            if (workingArea.Width > panelAuth.Width && Width < panelAuth.Width)
                return true;
            if (workingArea.Height > panelAuth.Height && Height < panelAuth.Height)
                return true;
            return false;
        }
        #endregion

        /// <summary>
        /// Marshals to the UI thread if needed, then invalidates, processes pending paints and
        /// redraws.
        /// </summary>
        private void RefreshView()
        {
            if (InvokeRequired)
            {
                Invoke(new RefreshViewDelegate(RefreshView));
                return;
            }
            Invalidate();
            Update();
            Refresh();
        }

        /// <summary>
        /// shows scroll bars on the form
        /// </summary>
        void ShowScrollBars()
        {
            // Does nothing unless SizeFormToWorkingArea marked a dimension as shrunk.
            if (!_FormHeightAdjusted && !_FormWidthAdjusted)
                return;

            if (_FormHeightAdjusted)
            {
                if (vScrollBarMain != null)
                {
                    try
                    {
                        // Any existing bar is removed and nulled first, so the creation branch
                        // below runs every time and each bar is rebuilt with current sizes.
                        Controls.Remove(vScrollBarMain);
                    }
                    catch (Exception) { }
                    vScrollBarMain = null;
                }
                
                if (_bVScrollBarAdded == false || vScrollBarMain == null)
                {
                    vScrollBarMain = new VScrollBar()
                    {
                        Dock = DockStyle.Right,
                        Maximum = Math.Abs(panelBrowse.Height - ClientRectangle.Height + 5),
                        LargeChange = 10,
                        SmallChange = 10,
                        Value = Math.Abs(panelBrowse.AutoScrollPosition.Y)
                    };
                    vScrollBarMain.ValueChanged += new EventHandler(vsb_ValueChanged);
                    Controls.Add(vScrollBarMain);
                    vScrollBarMain.Visible = true;
                    vScrollBarMain.BringToFront();
                    _bVScrollBarAdded = true;
                }
                else if (vScrollBarMain != null)
                {
                    vScrollBarMain.BringToFront();
                    vScrollBarMain.Value = 0;
                }
            }
            if (_FormWidthAdjusted)
            {
                if (hScrollBarMain != null)
                {
                    try
                    {
                        Controls.Remove(hScrollBarMain);                       
                    }
                    catch (Exception) { }
                    hScrollBarMain = null;
                }
                if (_bHScrollBarAdded == false || hScrollBarMain == null)
                {
                    hScrollBarMain = new HScrollBar()
                    {
                        Dock = DockStyle.Bottom,
                        Maximum = Math.Abs(panelBrowse.Width - ClientRectangle.Width),
                        LargeChange = 10,
                        SmallChange = 10,
                        Value = Math.Abs(panelBrowse.AutoScrollPosition.X)
                    };
                    hScrollBarMain.ValueChanged += new EventHandler(vsb_ValueChanged);
                    Controls.Add(hScrollBarMain);
                    hScrollBarMain.Visible = true;
                    hScrollBarMain.BringToFront();
                    _bHScrollBarAdded = true;
                }
                else if (hScrollBarMain != null)
                {
                    hScrollBarMain.BringToFront();
                    hScrollBarMain.Value = 0;
                }
            }

            // With both bars present, each covers a strip of the other's area, so each range grows
            // by the other bar's thickness.
            if (vScrollBarMain != null && hScrollBarMain != null)
            {
                vScrollBarMain.Maximum = vScrollBarMain.Maximum + hScrollBarMain.Height;
                hScrollBarMain.Maximum = hScrollBarMain.Maximum + vScrollBarMain.Width;
            }
        }

        /// <summary>
        /// determines whether form and items should be sized to be adjusted with screen res
        /// and should scrollbars be created or not
        /// </summary>
        public void SizeFormToWorkingArea(Size workingArea)
        {
            // panelAuth's size serves as the full layout size. A working area too short for it
            // clamps the form to 20 pixels less than the working area height and switches on
            // netbook mode, which nothing here switches off again.
            if (workingArea.Height < panelAuth.Height)
            {
                Height = workingArea.Height - 20;
                _FormHeightAdjusted = true;
                _bIsNetBookMode = true;
            }
            else
            {
                // The bar is hidden and its reference dropped; ShowScrollBars will not rebuild it
                // while height is not adjusted.
                if (vScrollBarMain != null)
                {
                    vScrollBarMain.Visible = false;
                    vScrollBarMain = null;
                }
                if (Height < panelAuth.Height || Height > panelAuth.Height)
                {
                    Height = panelAuth.Height;
                    // After Height is set to the panel height, the client area is smaller by the
                    // title bar and borders. That difference is added back so the client area fits
                    // panelAuth: 675 with a 636 client area gives 714.
                    int diff = Math.Abs(this.Size.Height - this.ClientRectangle.Height);
                    if (diff > 0)
                        Height += diff;
                }
                _FormHeightAdjusted = false;
            }
            
            if (workingArea.Width < panelAuth.Width)
            {
                Width = workingArea.Width - 20;
                _FormWidthAdjusted = true;
                _bIsNetBookMode = true;
            }
            else
            {
                if (hScrollBarMain != null)
                {
                    hScrollBarMain.Visible = false;
                    hScrollBarMain = null;
                }
                if (Width < panelAuth.Width || Width > panelAuth.Width)
                {
                    Width = panelAuth.Width;
                    int diff = Math.Abs(this.Size.Width - this.ClientRectangle.Width);
                    if (diff > 0)
                        Width += diff;
                }
                _FormWidthAdjusted = false;
            }
            
            // If only one dimension was shrunk, its scroll bar eats into the other one, which
            // grows by the bar's thickness. If that pushes it past the working area, it is clamped
            // too and both bars are needed.
            if (_FormWidthAdjusted != _FormHeightAdjusted)
            {
                if (_FormWidthAdjusted)
                {
                    Height += SystemInformation.HorizontalScrollBarHeight;
                    if (Height > workingArea.Height)
                    {
                        Height = workingArea.Height - 20;
                        _FormHeightAdjusted = true;
                        _bIsNetBookMode = true;

                    }
                }
                else if (_FormHeightAdjusted)
                {
                    Width += SystemInformation.VerticalScrollBarWidth;
                    if (Width > workingArea.Width)
                    {
                        Width = workingArea.Width - 20;
                        _FormWidthAdjusted = true;
                        _bIsNetBookMode = true;
                    }
                }
            }
            if (_FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }

            //setting location of panels
            panelBrowse.Top = panelBrowse.Left = 0;
            panelAuth.Top = panelAuth.Left = 0;
            panelOptions.Top = panelOptions.Left = 0;
            panelRestoreProgress.Top = panelRestoreProgress.Left = 0;
            panelRestoreFinished.Top = panelRestoreFinished.Left = 0;       

            if (Visible)
            {
                this.Invalidate();
                ForcePaint(this);
            }
        }

        /// <summary>
        /// Sends message 0x0F synchronously to the form's window handle through the native
        /// SendMessage.
        /// </summary>
        public static void ForcePaint(Form form)
        {
            SendMessage(form.Handle, 0x0F, 0, 0);
        }

        /// <summary>
        /// Recomputes the layout for the primary screen's new working area. If visible, the form is
        /// invalidated, updated and refreshed, then the whole window is invalidated and
        /// force-painted. DoEvents then processes pending messages before returning.
        /// </summary>
        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);
            if(Visible)
            {
                this.Invalidate();
                this.Update();
                this.Refresh();

                Rectangle rInvalidate = new Rectangle(0, 0, this.Width, this.Height);
                this.Invalidate(rInvalidate);

                ForcePaint(this);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Groups of extensions, filled by LoadCoupledExtesnions in the constructor.
        /// </summary>
        private List<List<string>> _coupledExtensions = new List<List<string>>();

        private GetFilesAndFolders _GetFilesAndFolders = new GetFilesAndFolders();
        /// <summary>
        /// Lock object; only its declaration is here.
        /// </summary>
        private object YLock = new object(); 
        #region Controls
        private Color _expandButtonColor = new Color();

        #endregion

        /// <summary>
        /// Both events start unsignaled.
        /// </summary>
        private readonly ManualResetEvent _retryEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _abortEvent = new ManualResetEvent(false);
        public bool ContinueOldCSRestore = true;
        private DateTime _lastProgress = DateTime.Now;

        readonly List<string> _restoreNames = new List<string>();
        /// <summary>
        /// Per-id counters and byte progress, keyed by 64-bit ids.
        /// </summary>
        readonly Dictionary<ulong, int> _restoreStatusCount = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, ProgressBytes> _currentFilesProgress = new Dictionary<ulong, ProgressBytes>();
        readonly List<ulong> _currentDownloadBatchFinishedIDs = new List<ulong>();
        /// <summary>
        /// Starts unsignaled.
        /// </summary>
        readonly ManualResetEvent _eventProcessingOnlineError = new ManualResetEvent(false);

        readonly object _feederLock = new object();
        readonly object _abortFileLock = new object();
        private List<ulong> _abortList = new List<ulong>();
        private object _lockVerify = new object();

        private object _globalDownloadEventsLock = new object();
        
        private List<int> _lastNonConfirmedIDs = new List<int>();

        readonly object _ndownloadcountlock = new object();

        #region Functions

        /// <summary>
        /// Credentials come from Opts only when both email and password are non-empty. Otherwise
        /// they come from machine info loaded from disk, which also supplies the machine GUID. Any
        /// exception in this first block is logged when a logger exists, and the constructor
        /// returns before InitializeComponent, leaving the form without its controls or timer.
        /// </summary>
        public RestoreForm(bool bContinueCSJob = false, RestorePreset Opts = null, bool startHidden = false)
        {
            try
            {
                _settingsObj = Settings.GetInstance();
                IsRemoteRestoreInit = false;

                MachineInfo info = new MachineInfo();
                if (Opts != null && !string.IsNullOrEmpty(Opts.Email) && !string.IsNullOrEmpty(Opts.Password))
                {
                    if (_UserInfo == null)
                    {
                        _UserInfo = new GetFilesAndFolders.UserInfo();
                    }
                    _UserInfo.UserName = Opts.Email;
                    _UserInfo.Password = Opts.Password;
                }
                else if (info.bloadMachineInfoFromDisk())
                {
                    if (_UserInfo == null)
                    {
                        _UserInfo = new GetFilesAndFolders.UserInfo();
                    }
                    _UserInfo.UserName = info.AccountEmail;
                    _UserInfo.Password = info.AccountPassWord;
                    _UserInfo.GUID = info.MachineGUID;
                }

                this._backupContinueOpts = Opts;
                ContinueOldCSRestore = bContinueCSJob;

                browserManager.eventListMachineComplete += new BrowserManage.MachinesListCompleteDelegate(PopulateMachineListView);
                browserManager.eventListFilesComplete += new BrowserManage.FilesListCompleteDelegate(PopulateFilesListView);
                browserManager.eventMachinesListError += new BrowserManage.MachinesListErrorDelegate(PopulateMachinesError);
                browserManager.eventListFilesError += new BrowserManage.FilesListErrorDelegate(ListFilesError);                
            }
            catch (Exception ex)
            {
                if (CoreStaticMembers.ologger != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Form Init failed:" + ex.Message, LogActionStatus.Failure, LogActionType.OtherDetailed);
                }
                return;
            }

            // Must run before any layout code below, since those calls size and position
            // designer-created panels.
            InitializeComponent();

            // added check to see of display resolution in within limits to show small form (800x480) 
            Rectangle displayRect = Screen.AllScreens[0].Bounds;
            // A first screen 600 pixels tall or less turns on netbook mode before the real fit to
            // the working area.
            if (displayRect.Height <= 600)
            {
                _bIsNetBookMode = true;
                ShowScrollBars();
            }

            if (_bIsNetBookMode)
            {
                ShowScrollBars();
            }
            InitializeForm();
            InitFormFonts();
            InitializeViewPanels();

            //Mouse_Click event handlers to signal click inside a panel as opposed to just inside the form
            panelBrowse.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelAuth.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelAuthControls.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelOptions.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreOptionsLocation.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelResOptReplaceExpandable.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreProgress.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel9.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreFinished.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel14.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel11.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel8.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel2.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel1.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel4.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel3.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel6.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel5.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel16.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel15.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);

            _ThisForm = this;

            // Runs after InitializeForm and InitializeViewPanels so panelAuth has its final size
            // to compare against.
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);

            //fills extension couples
            LoadCoupledExtesnions();

            //StartHidden independently
            if (startHidden)
            {
                // Hides the form while keeping it fully built.
                Visible = false;
            }
            
            // _currentWorkingArea is set here, but the timer handler compares against
            // _savedWorkingArea, which is still 0x0 at this point.
            _currentWorkingArea = Screen.PrimaryScreen.WorkingArea.Size;
            // Created and started last. StartAreaCheckTimer and the Elapsed handler both lock on
            // this object, so neither may run before this line. The handler then restarts it after
            // every 2000 ms tick.
            _tWorkingAreaCheck = new System.Timers.Timer(2000);
            _tWorkingAreaCheck.Elapsed += new ElapsedEventHandler(_tWorkingAreaCheck_Elapsed);
            _tWorkingAreaCheck.Start();
        }

        #endregion //Functions
    }
}
