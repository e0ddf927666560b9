using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using DalvoniaListViewLib;
using LanreNor;
using QuavaNix;

namespace Dalvonia
{
    // The restore window's state, its page plumbing, and the sign-in and browse pages.
    public partial class RestoreForm : Form
    {
        #region Fields

        private RestoreWorkers _restoreWorker;
        private Settings _settingsObj;
        private GetFilesAndFolders.UserInfo _UserInfo;
        private RestorePreset _backupContinueOpts;
        private Pages _CurrentPage = Pages.PageAuth;
        private BrowserManage.MachineItem _CurrentMachine = new BrowserManage.MachineItem();
        private RestoreForm _ThisForm;

        private Thread _FetchFilesthread, _GetMachinesThread, _downloadThread, _downloadFeederThread, _csListCheckThread, _startRestoreThread, _statusReportThread;

        private DownloadHandler _downloadHandler;
        private GCountdownEvent _downloadBatchEvent, _restoreFinishEvent;
        private ManualResetEvent _sendCompleteResponse;
        private Dalvonia.Forms.SimpleErrorMessage _simpleMsg;
        private ColdStorageListCompleteHandler _csListCompHandler;

        private System.Timers.Timer _retryTimer, _coldStorageListCheckTimer, _abortFilesTimer, _tWorkingAreaCheck;

        private RestoreProgress _progressSet;
        private FileVersion _fileVersion;
        private bool IsVersionRestore;

        private bool ManualCheck, _bFormClosing, _bPopulationAborted, _bIsCSJobAlreadyAborted, _bIsNetBookMode, _FormHeightAdjusted, _FormWidthAdjusted,
            _bVScrollBarAdded, _bHScrollBarAdded, _beginTrace, _isAnyCSItemReceived, _isColdStorageIdle, _startReportSent, _stopReportSent, _restoreAndContinueSuccess;

        private volatile int _breadCrumbSpeed;
        private int nFirstY, nFirstMouseY, _nLastCount, _nConsecutiveListRetries, _ncdownloadCount;
        private long _stopReportCount, _stopReportSize;
        private ulong _totalFilesCount, _totalItemsFinished, _totalFailedCount, _totalSizeProcessed, _totalRestoreSize, _currentDownloadBytes, _currentCopyBytes, _downloadSpeed;

        private FinalizeRestoreDelegate _delFinalize;
        private RefreshStateDelegate _delRefresh;
        private ShowOriginalDestinationRootErrorDelegate _delRootError;
        private ShowLogDelegate _delShowLog;
        private ShowNonBlockDel _nonBlockDel;
        private HideNonBlock _nonBlockHideDel;

        private RestoreCompletedDelegate _restoreCompleted;
        private RestoreStartedDelegate _restoreStarted;
        private AbortBackupDelegate _abortBackup;
        private ResumeBackupDelegate _resumeBackup;

        #endregion

        #region Window helpers (user32 on Windows; Mono has none of them)

        private static bool SetForegroundWindow(IntPtr hWnd)
        {
            return GMessageBox.Win32.SetForegroundWindow(hWnd);
        }

        private static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            //WM_PAINT repaints; the caption drag (WM_NCLBUTTONDOWN) is the window manager's on Mono
            Control c = Control.FromHandle(hWnd);
            if (msg == 0x0F && c != null)
                c.Refresh();
            return 0;
        }

        private static bool ReleaseCapture(IntPtr hWnd)
        {
            Control c = Control.FromHandle(hWnd);
            if (c != null)
                c.Capture = false;
            return true;
        }

        #endregion

        #region Pages

        private void InitializeViewPanels()
        {
            IntializeRestoreOptionsPanel();
            InitializeRestoreProgressPanel();
            InitializeRestoreFinishPanel();

            lblRestoreTitleAuth.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblSignIn.Text = GHelper.GetResourceString("IDS_SIGNIN_TO_DALVONIA");
            lblUserName.Text = GHelper.GetResourceString("EMAIL");
            lblPassword.Text = GHelper.GetResourceString("PASSWORD");
            btnLogin.Text = GHelper.GetResourceString("LBL_LOGIN");

            lblRestoreTitleBrowse.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblComputerName.Text = GHelper.GetResourceString("LBL_COMPUTER_NAME");
            btnSignInDiff.Text = GHelper.GetResourceString("SIGN_IN");
            lnkSelectAll.Text = GHelper.GetResourceString("SELECT_ALL");
            lnkClearAll.Text = GHelper.GetResourceString("CLEAR_ALL");
            ckbShowDeleted.Text = GHelper.GetResourceString("IDS_SHOW_DELETED_RESTORE");
            lblNoItems.Text = GHelper.GetResourceString("ERR_NO_ITEMS_IN_VIEW");
            myListView1.Columns[0].Text = GHelper.GetResourceString("LISTVIEW_NAME_HEADER");
            myListView1.Columns[1].Text = GHelper.GetResourceString("LISTVIEW_SIZE_HEADER");
            myListView1.Columns[2].Text = GHelper.GetResourceString("LISTVIEW_DATEMOD_HEADER");
            btnBrowserClose.Image = (Image)GHelper.GetResourceObject("CANCEL_UI_BUTTON");
            btnBrowserClose.Text = GHelper.GetResourceString("CANCEL");
            btnRestoreViewNext.Image = (Image)GHelper.GetResourceObject("IMG_NEXT");
            btnRestoreViewNext.Text = GHelper.GetResourceString("BTN_NEXT");
            pnlLeft.BackgroundImage = pnlRight.BackgroundImage = (Image)GHelper.GetResourceObject("BROWSER_BREADCRUMB_NAV");
        }

        private void LoadFormState()
        {
            foreach (Pages page in Enum.GetValues(typeof(Pages)))
                SetPanelSizeAndDefProps(GetPanel(page), false);
        }

        private Panel GetPanel(Pages page)
        {
            switch (page)
            {
                case Pages.PageAuth: return panelAuth;
                case Pages.PageBrowse: return panelBrowse;
                case Pages.PageOption: return panelOptions;
                case Pages.PageProgress: return panelRestoreProgress;
                default: return panelRestoreFinished;
            }
        }

        private void SetPanelSizeAndDefProps(Panel panel, bool bVisible)
        {
            //the page fills the window unless the window is smaller than the screen allows (then the scroll bars move it)
            if (!_FormHeightAdjusted && !_FormWidthAdjusted)
                panel.Size = ClientSize;
            panel.Location = Point.Empty;
            panel.Visible = bVisible;
        }

        public void GotoPage(Pages page)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<Pages>(GotoPage), page);
                return;
            }
            if (page == Pages.PageProgress && _CurrentPage != Pages.PageProgress)
                InitializeRestoreProgressPanel();
            _CurrentPage = page;
            foreach (Pages p in Enum.GetValues(typeof(Pages)))
            {
                if (p != page)
                    GetPanel(p).Visible = false;
            }
            Panel panel = GetPanel(page);
            SetPanelSizeAndDefProps(panel, true);
            panel.BringToFront();
            if (vScrollBarMain != null)
                vScrollBarMain.BringToFront();
            if (hScrollBarMain != null)
                hScrollBarMain.BringToFront();
        }

        #endregion

        #region Sign in

        private void SetAuthIdleState()
        {
            panelAuthControls.Enabled = true;
            Cursor = Cursors.Default;
            if (_UserInfo != null)
                txtUserName.Text = _UserInfo.UserName;
            txtPassword.Text = string.Empty;
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            string user = txtUserName.Text.Trim();
            if (string.IsNullOrEmpty(user) || !user.Contains("@"))
            {
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_EMAIL"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(txtPassword.Text))
            {
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _UserInfo = new GetFilesAndFolders.UserInfo();
            _UserInfo.UserName = user;
            _UserInfo.Password = txtPassword.Text;
            panelAuthControls.Enabled = false;
            Cursor = Cursors.WaitCursor;
            GetMachines();
        }

        private void btnAuthBack_Click(object sender, EventArgs e)
        {
            if ((int)btnAuthBack.Tag == 1)
            {
                _bFormClosing = true;
                Close();
            }
            else
                GotoPage(Pages.PageBrowse);
        }

        private void btnSignInDiff_Click(object sender, EventArgs e)
        {
            browserManager.Abort();
            btnAuthBack.Image = (Image)GHelper.GetResourceObject("IMG_BACK");
            btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK");
            btnAuthBack.Tag = 0;
            SetAuthIdleState();
            GotoPage(Pages.PageAuth);
        }

        private void GetMachines()
        {
            _GetMachinesThread = new Thread(() =>
            {
                try
                {
                    browserManager.ListMachines(_UserInfo);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("ListMachines failed", ex);
                    PopulateMachinesError(DalvoniaErrorCodes.ConnectionError);
                }
            });
            _GetMachinesThread.IsBackground = true;
            _GetMachinesThread.Start();
        }

        private void PopulateMachinesError(DalvoniaErrorCodes code)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new LisMachinesErrorDelegate(PopulateMachinesError), code);
                return;
            }
            CoreStaticMembers.ologger.LogToFile("List machines failed: " + code);
            string msg = code == DalvoniaErrorCodes.InvalidPassword ? GHelper.GetResourceString("ERR_INVALID_PASSWORD") : GetRestoreErrorString(code);
            btnAuthBack.Tag = btnAuthBack.Tag ?? 1;
            SetAuthIdleState();
            GotoPage(Pages.PageAuth);
            GHelper.GMessageBox(msg, GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void PopulateMachineListView(List<BrowserManage.MachineItem> machines)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new UpdateMachinesListDel(PopulateMachineListView), machines);
                return;
            }
            SetAuthIdleState();
            if (machines.Count == 0)
            {
                GotoPage(Pages.PageAuth);
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_NO_MACHINES"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _machinesList.Clear();
            MachinesCBox.Items.Clear();
            int selected = 0;
            foreach (BrowserManage.MachineItem machine in machines)
            {
                _machinesList[machine.GUID] = machine;
                if (machine.GUID == _UserInfo.GUID)
                    selected = MachinesCBox.Items.Count;
                MachinesCBox.Items.Add(machine.ComputerName);
            }
            GotoPage(Pages.PageBrowse);
            MachinesCBox.Tag = machines;
            MachinesCBox.SelectedIndex = -1;
            MachinesCBox.SelectedIndex = selected;
        }

        #endregion

        #region Browse

        private void MachinesCBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            List<BrowserManage.MachineItem> machines = MachinesCBox.Tag as List<BrowserManage.MachineItem>;
            if (machines == null || MachinesCBox.SelectedIndex < 0)
                return;
            _CurrentMachine = machines[MachinesCBox.SelectedIndex];
            _UserInfo.GUID = _CurrentMachine.GUID;
            _BrowserCache.Clear();
            VisitedDirs.Clear();
            CurrentIndex = -1;
            BrowseTo(string.Empty);
        }

        private void BrowseTo(string path)
        {
            _sCurrentParentPath = path;
            txtPath = path;
            makeNavButtons();
            ulong key = HashGenerator.sComputeHashForString(path);
            if (_BrowserCache.ContainsKey(key))
            {
                ShowFiles(_BrowserCache[key].files);
                return;
            }
            myListView1.Items.Clear();
            myListView1.Enabled = false;
            lblNoItems.Visible = false;
            Cursor = Cursors.WaitCursor;
            _FetchFilesthread = new Thread(() =>
            {
                try
                {
                    browserManager.ListFiles(_UserInfo, path);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("ListFiles failed", ex);
                    ListFilesError(DalvoniaErrorCodes.ConnectionError);
                }
            });
            _FetchFilesthread.IsBackground = true;
            _FetchFilesthread.Start();
        }

        private void ListFilesError(DalvoniaErrorCodes code)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new ListFilesErrorDelegate(ListFilesError), code);
                return;
            }
            Cursor = Cursors.Default;
            myListView1.Enabled = true;
            GHelper.GMessageBox(GetRestoreErrorString(code), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void PopulateFilesListView(object[] args)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new UpdateFilesListDel(PopulateFilesListView), new object[] { args });
                return;
            }
            //a listing asked for another machine (the machine changed while it was fetched) is dropped
            if ((string)args[2] != _UserInfo.GUID)
                return;
            string path = (string)args[0];
            ArrayList files = new ArrayList((List<ListFilesForView.FileInfoItem>)args[1]);
            _BrowserCache[HashGenerator.sComputeHashForString(path)] = new CacheItems { FolderPath = path, files = files };
            Cursor = Cursors.Default;
            myListView1.Enabled = true;
            if (path == _sCurrentParentPath)
                ShowFiles(files);
        }

        private void ShowFiles(ArrayList files)
        {
            bool showDeleted = ckbShowDeleted.CheckState == CheckState.Checked;
            myListView1.BeginUpdate();
            myListView1.Items.Clear();
            foreach (ListFilesForView.FileInfoItem file in files)
            {
                bool deleted = (file.fileFlags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted;
                if (deleted && !showDeleted)
                    continue;
                bool folder = (file.fileFlags & FileFlags.FlagsNumbers.Folder) == FileFlags.FlagsNumbers.Folder;
                string itemPath = file.FilePath.Replace('\\', '/').TrimEnd('/');
                MyListViewItem item = new MyListViewItem(itemPath.Substring(itemPath.LastIndexOf('/') + 1));
                item.IsFolder = folder;
                item.ItemPath = itemPath;
                item.SubItems[0].Tag = item.Text;
                item.SubItems.Add(folder ? string.Empty : GHelper.SizeFormat((ulong)file.FileSize)).Tag = file.FileSize.ToString("D20");
                item.SubItems.Add(file.modDate == DateTime.MinValue ? string.Empty : file.modDate.ToString("g")).Tag = file.modDate.ToString("s");
                if (deleted)
                    item.ForeColor = Color.Gray;
                myListView1.Items.Add(item);
            }
            myListView1.ListViewItemSorter = new ListViewItemComparer();
            myListView1.Sort();
            myListView1.EndUpdate();
            lblNoItems.Visible = myListView1.Items.Count == 0;
            lblNoItems.BringToFront();
        }

        private void myListView1_DoubleClick(object sender, EventArgs e)
        {
            if (myListView1.SelectedItems.Count != 1)
                return;
            MyListViewItem item = (MyListViewItem)myListView1.SelectedItems[0];
            if (item.IsFolder)
                BrowseTo(item.ItemPath);
        }

        private void myListView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            SortOrder order = e.Column == sortColumn && myListView1.Sorting == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            sortColumn = e.Column;
            myListView1.Sorting = order;
            myListView1.ListViewItemSorter = new ListViewItemComparer(e.Column, order);
            myListView1.Sort();
        }

        private void lnklbl_Click(object sender, EventArgs e)
        {
            string path;
            if (_navDic.TryGetValue((LinkLabel)sender, out path))
                BrowseTo(path.TrimEnd('/'));
        }

        private void lnkSelectAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            foreach (ListViewItem item in myListView1.Items)
                item.Checked = true;
        }

        private void lnkClearAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            foreach (ListViewItem item in myListView1.Items)
                item.Checked = false;
        }

        private void ckbShowDeleted_CheckedChanged(object sender, EventArgs e)
        {
            ulong key = HashGenerator.sComputeHashForString(_sCurrentParentPath);
            if (_BrowserCache.ContainsKey(key))
                ShowFiles(_BrowserCache[key].files);
        }

        private bool IsAnyItemCheckedInView()
        {
            return myListView1.CheckedItems.Count > 0;
        }

        private void btnRestoreViewNext_Click(object sender, EventArgs e)
        {
            if (!IsAnyItemCheckedInView())
            {
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None);
                return;
            }
            GotoPage(Pages.PageOption);
        }

        #endregion
    }
}
