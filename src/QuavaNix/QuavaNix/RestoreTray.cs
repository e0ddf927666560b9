/*
 * Runs a hidden form that owns a system tray icon for a restore job, opens a separate restore
 * window, and keeps the machine awake while a restore runs. The constructor builds the icon and
 * menu, stores the command-line arguments and starts a background loop. That loop checks the
 * restore window every 500 ms and switches the tray icon between a 100 ms frame animation and the
 * still icon. On load, DoExcuteAction checks access and acts on the arguments: it opens the
 * restore window at once, arms a three-minute timer, or exits; later commands arrive as
 * WM_COPYDATA strings and go down the same path. Session-end messages, and suspend while no
 * restore has started, end the application through ForceQuit and ExitApp, and the shared
 * _bFormCLosing flag then stops further icon updates.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using System.Diagnostics;
using QuavaNix.Restore;
using System.Threading;
using Dalvonia.PIN;

namespace QuavaNix
{
    public class RestoreTray : Form
    {
        #region Main fields

        /// <summary>
        /// Shared settings instance; IsPreviousCSJobExist reads the restore job folder from it to
        /// decide whether an earlier restore can be continued.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// Wraps _openMainUIHandler. The constructor subscribes OpenRestoreUI here, so when
        /// DoExcuteAction and ShowUIPublic call _openMainUIHandler they open or refocus the restore
        /// window.
        /// </summary>
        public event OpenDashboardDelegate EventOpenMainUI
        {
            add { _openMainUIHandler += value; }
            remove { _openMainUIHandler -= value; }
        }
        private readonly NotifyIcon _trayIcon;
        private readonly ContextMenuStrip _trayMenu;
        /// <summary>
        /// Left-click timer whose interval is the system double-click time. A single click shows
        /// the menu only when no second click cancels the timer first. Static, so it is shared by
        /// every instance.
        /// </summary>
        private static System.Timers.Timer _clickTimer;
        private Icon _NormalIcon;
        /// <summary>
        /// Index of the next animation frame in _aAnimateIcons; AnimationTimer advances it and
        /// wraps it back to 0 after the last frame.
        /// </summary>
        private static int nIconCounter = 0;
        private Icon[] _aAnimateIcons;
        /// <summary>
        /// Created on the first StartAnimation call and then only enabled or disabled, never
        /// replaced.
        /// </summary>
        private static System.Timers.Timer _AnimationTimer;
        /// <summary>
        /// Polling thread that runs UpdateStatusData; RestoreTray_FormClosing aborts and joins it.
        /// </summary>
        private static Thread _StatusUpdateThread;
        private static Thread _logCleanerThread;
        /// <summary>
        /// Public delegate fields that the constructor wires to CloseUIBalloon and OnExit, so other
        /// code can request the balloon or a prompted exit through them.
        /// </summary>
        public CloseUIDelegate CloseUIEvent;
        public CloseAppDelegate CloseAppEvent;
        /// <summary>
        /// Restore window, created lazily by the first OpenRestoreUI call. Until then
        /// IsRestoreRunning returns false, GetProgress returns null and ForceQuit has nothing to
        /// close.
        /// </summary>
        private Dalvonia.RestoreForm _mainUi;
        private OpenDashboardDelegate _openMainUIHandler;
        /// <summary>
        /// Set once shutdown begins. The polling loop returns on it, and SetNormalState,
        /// StopAnimation, StartAnimation and CloseUIBalloon do nothing once it is true.
        /// </summary>
        private bool _bFormCLosing;
        private bool bUIClosing;
        private Arguments _commandLine;
        /// <summary>
        /// True between the restore window's started and completed events; WndProc reads it to
        /// decide whether a suspend request is answered with BROADCAST_QUERY_DENY or causes an
        /// exit.
        /// </summary>
        private bool _restoreStarted;
        /// <summary>
        /// Serializes OpenRestoreUI, because it can be reached from the tray, the delay timer and
        /// command messages at once.
        /// </summary>
        private readonly object DashBoardLock = new object();
        /// <summary>
        /// Recorded by ExitApp; once a user exit has started, WndProc no longer runs its own
        /// shutdown for session-end messages.
        /// </summary>
        private bool _bIsUserExit;
        /// <summary>
        /// Cached delegate that OnExit reuses each time it has to marshal itself onto the form's
        /// thread.
        /// </summary>
        private OnExitDelegate _delOnExit;
        /// <summary>
        /// Three-minute timer armed by the Delay argument. OpenRestoreUI and ShowUIPublic stop it,
        /// and WM_COPYDATA commands are ignored while it is enabled.
        /// </summary>
        private System.Timers.Timer _DelayStartTimer;
        /// <summary>
        /// True from an RR command until the first OpenRestoreUI finishes showing the window.
        /// During that time the window is loaded but kept hidden and is not brought to the
        /// foreground.
        /// </summary>
        private bool _isRemoteRestoreInit;
        /// <summary>
        /// Also set by the RR command, but never cleared here; later opens call WakeRemoteRestoreUI
        /// on the window instead of loading it hidden again.
        /// </summary>
        private bool IsRemoteRestore;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Externals

        //user32 is Windows-only: the window brings itself to the front
        public static bool SetForegroundWindow(IntPtr hWnd) { return GMessageBox.Win32.SetForegroundWindow(hWnd); }

        /// <summary>
        /// Used by OnRestoreStarted and OnRestoreCompleted to ask Windows to keep the system out of
        /// sleep and then to release that request.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// Splits a command line with the shell's quoting rules and returns one native block
        /// holding an array of string pointers; CommandLineToArgs reads and frees it.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

        #endregion

        public RestoreTray(string[] args)
        {
            // Runs first because it sets the designer's default Name and Text, which the next two
            // lines then replace with resource strings.
            InitializeComponent();

            Name = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
            Text = GHelper.GetResourceString("IDS_RESTORE_APPNAME", true);

            // The icon is 16x16 from the normal resource, so it matches the frames that
            // InitTrayIcons loads.
            _trayIcon = new NotifyIcon
            {
                Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true),
                Icon = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_NORMAL"), new Size(16, 16)),
                Visible = true
            };

            // Must run before the polling thread starts, because SetNormalState and StopAnimation
            // assign _NormalIcon to the tray icon.
            InitTrayIcons();

            _trayMenu = new ContextMenuStrip();
            // The menu's items are rebuilt on every Opening, so the progress lines show current
            // figures each time the menu appears.
            _trayMenu.Opening += InitMenuEntries;

            _trayIcon.ContextMenuStrip = _trayMenu;
            _trayIcon.Visible = true;
            _trayIcon.Click += TrayClickHandler;

            CloseUIEvent += CloseUIBalloon;
            CloseAppEvent += OnExit;

            EventOpenMainUI += OpenRestoreUI;

            // Starts disabled; TrayClickHandler enables it on a left click, and ClickTimeOut shows
            // the menu when it fires.
            _clickTimer = new System.Timers.Timer
            {
                Interval = SystemInformation.DoubleClickTime,
                Enabled = false
            };
            _clickTimer.Elapsed += ClickTimeOut;
            // A double click opens the window, and OnOpenRestoreUI stops the click timer so the
            // pending single-click menu never appears.
            _trayIcon.DoubleClick += OnOpenRestoreUI;

            // On a parse failure _commandLine stays null and the error is only logged; the return
            // value is not checked here.
            ParseCMDArgs(args);

            
            // Started last, once the icons and menu exist. A new thread is a foreground thread by
            // default, so it ends only when the loop sees _bFormCLosing or RestoreTray_FormClosing
            // aborts it.
            _StatusUpdateThread = new Thread(() => UpdateStatusData());
            _StatusUpdateThread.Start();
        }

        #region Methods
            
            
        /// <summary>
        /// Called from the polling thread. It re-posts itself to the form's thread with BeginInvoke
        /// so the caller does not block, and any exception is swallowed so the loop keeps running.
        /// </summary>
        private void SetNormalState()
        {
            if (_bFormCLosing)
                return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new VoidDelegate(SetNormalState));
                    return;
                }
                StopAnimation();
                // Reassigns only when the icon differs, so the 500 ms polling does not reset the
                // tray image on every pass.
                if (_trayIcon.Icon != _NormalIcon)
                {
                    _trayIcon.Icon = _NormalIcon;
                }
            }
            catch (Exception)
            {

            }
        }            

        private bool IsRestoreRunning()
        {
            return _mainUi != null && _mainUi.IsRunning();
        }

        private void UpdateStatusData()
        {
            // An empty culture name gives the invariant culture, so anything this thread formats
            // does not depend on the user's locale.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            while(true)
            {
                if(_bFormCLosing)
                    return;
                
                // Each pass either keeps the animation running or stops it and shows the still
                // icon. The two states follow the window's IsRunning result with a delay of up to
                // 500 ms.
                if(IsRestoreRunning())
                {
                    StartAnimation();
                }
                else
                {
                    SetNormalState();
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Wraps the arguments in an Arguments object, whose indexer DoExcuteAction later uses with
        /// keys such as Show, RR, CR, Delay and Shutdown.
        /// </summary>
        private bool ParseCMDArgs(string[] args)
        {
            try
            {
                _commandLine = new Arguments(args);
                return true;
            }
            catch (Exception er1)
            {
                CoreStaticMembers.ologger.LogToFile("ParseCMDArgs failed:" + er1.Message);
            }
            return false;
        }

        private void InitTrayIcons()
        {
            _NormalIcon = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_NORMAL"), new Size(16, 16));

            // Twelve frames: array index 0 holds ANIM1 and index 11 holds ANIM12, each scaled to
            // 16x16 like the still icon.
            _aAnimateIcons = new Icon[12];
            _aAnimateIcons[0] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM1"), new Size(16, 16));
            _aAnimateIcons[1] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM2"), new Size(16, 16));
            _aAnimateIcons[2] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM3"), new Size(16, 16));
            _aAnimateIcons[3] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM4"), new Size(16, 16));
            _aAnimateIcons[4] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM5"), new Size(16, 16));
            _aAnimateIcons[5] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM6"), new Size(16, 16));
            _aAnimateIcons[6] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM7"), new Size(16, 16));
            _aAnimateIcons[7] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM8"), new Size(16, 16));
            _aAnimateIcons[8] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM9"), new Size(16, 16));
            _aAnimateIcons[9] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM10"), new Size(16, 16));

            _aAnimateIcons[10] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM11"), new Size(16, 16));
            _aAnimateIcons[11] = new Icon((Icon) GHelper.GetResourceObject("ICO_RESTORE_ANIM12"), new Size(16, 16));
        }

        /// <summary>
        /// Event-handler-shaped wrapper around StopAnimation that discards any exception.
        /// </summary>
        private void StopAnimationTimer(object sender, EventArgs e)
        {
            try
            {
                StopAnimation();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disables the animation timer and restores the still icon, but only when the timer exists
        /// and was running; a stopped timer leaves the icon untouched.
        /// </summary>
        private void StopAnimation()
        {
            if (_bFormCLosing)
                return;
            try
            {
                if (_AnimationTimer != null)
                {
                    try
                    {
                        if (_AnimationTimer.Enabled)
                        {
                            _AnimationTimer.Enabled = false;
                            _trayIcon.Icon = _NormalIcon;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the form's thread because StartAnimation sets SynchronizingObject. It shows the
        /// current frame and then advances the index; for example, at index 11 it shows the last
        /// frame, the index becomes 12, which exceeds 11, and it wraps to 0.
        /// </summary>
        private void AnimationTimer(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_trayIcon != null && _aAnimateIcons != null && _aAnimateIcons.Length > 0)
                {
                    try
                    {
                        // A failed icon assignment is ignored, and the index still advances so the
                        // animation does not stall on one frame.
                        _trayIcon.Icon = _aAnimateIcons[nIconCounter];
                    }
                    catch (Exception)
                    {
                    }
                    nIconCounter++;
                    if (nIconCounter > _aAnimateIcons.Length - 1)
                    {
                        nIconCounter = 0;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called every 500 ms by the polling loop while a restore runs. The first call creates a
        /// 100 ms timer, later calls only re-enable it when stopped, and calls while it is running
        /// change nothing.
        /// </summary>
        private void StartAnimation()
        {
            if (_bFormCLosing)
                return;
            try
            {
                if (_AnimationTimer == null)
                {
                    _AnimationTimer = new System.Timers.Timer(100);
                    // Ties the timer to this form, so Elapsed is raised on the UI thread rather
                    // than a thread-pool thread, which lets AnimationTimer change the tray icon.
                    _AnimationTimer.SynchronizingObject = this;
                    _AnimationTimer.Elapsed += AnimationTimer;
                    _AnimationTimer.Enabled = true;
                }
                else if (!_AnimationTimer.Enabled)
                {
                    _AnimationTimer.Enabled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false only when bPromptUser is true, a restore is running and the user answers
        /// No to the abort warning. With no window it returns true; otherwise it returns what
        /// ForceCloseUI reports. WndProc calls it without prompting, and OnExit calls it with a
        /// prompt.
        /// </summary>
        public bool ForceQuit(bool bPromptUser = false)
        {
            CoreStaticMembers.ologger.LogToFile("Force quit detected");
            if (_mainUi != null)
            {
                if (bPromptUser && !bUIClosing && _mainUi.IsRunning() &&
                    DialogResult.No ==
                    MessageBox.Show(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true),
                                    GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Warning))
                {
                    return false;
                }
                if (!bUIClosing)
                    return _mainUi.ForceCloseUI(bPromptUser, true);
            }
            return true;
        }

        /// <summary>
        /// Returns null before the window exists; InitMenuEntries then shows 0% and not-available
        /// text.
        /// </summary>
        public RestoreForm.RestoreProgress GetProgress()
        {
            if (_mainUi != null)
                return _mainUi.GetProgressStats();
            return null;
        }

        /// <summary>
        /// Raised by the restore window and run synchronously on the form's thread, so
        /// _restoreStarted is set before the window continues.
        /// </summary>
        private void OnRestoreStarted()
        {
            if (InvokeRequired)
            {
                Invoke(new VoidDelegate(OnRestoreStarted));
                return;
            }

            _restoreStarted = true;

            // Major version below 6 records the start but requests no power settings.
            if (Environment.OSVersion.Version.Major < 6)
                return;


            try
            {
                CoreStaticMembers.ologger.LogToFile("Setting thread execution state: EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_AWAYMODE_REQUIRED");
                // ES_CONTINUOUS keeps the request in force until it is changed, ES_SYSTEM_REQUIRED
                // asks that the system not sleep, and ES_AWAYMODE_REQUIRED asks for away mode
                // instead of sleep. OnRestoreCompleted clears all three.
                SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_AWAYMODE_REQUIRED);
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed setting execution state, cannot prevent suspend or function is not supported in current OS version", ex);
            }

            //enable constant display on Win7 and Win8
            if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 0) ||
                Environment.OSVersion.Version.Major > 6)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("Enabling constant display and power");
                    Win7PowerRequestHandler.EnableConstantDisplayAndPower(true);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed enabling constant power option", ex);
                }
            }
        }

        /// <summary>
        /// Undoes OnRestoreStarted on the form's thread, using the same version tests so it
        /// releases only what was requested.
        /// </summary>
        private void OnRestoreCompleted()
        {
            if (InvokeRequired)
            {
                Invoke(new VoidDelegate(OnRestoreCompleted));
                return;
            }

            _restoreStarted = false;

            try
            {
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    try
                    {
                        // Passing ES_CONTINUOUS alone replaces the earlier combined request, so
                        // the system may sleep again.
                        SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed resetting execution state, cannot prevent suspend or function is not supported in current OS version", ex);
                    }

                    //disable constant display on Win7 and Win8
                    if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 0) ||
                        Environment.OSVersion.Version.Major > 6)
                    {
                        try
                        {
                            Win7PowerRequestHandler.EnableConstantDisplayAndPower(false);
                        }
                        catch (Exception)
                        {
                            CoreStaticMembers.ologger.LogException("Failed disabling constant power option");
                        }
                    }
                }
            }
            catch (Exception)
            {
                CoreStaticMembers.ologger.LogException("Failed resetting power option");
            }
        }

        /// <summary>
        /// Opens the restore window, brings it forward, or loads it hidden for remote restore.
        /// Before taking the lock it logs the caller chain, one Type::Method line per stack frame,
        /// leaving out frames named vStartBackup.
        /// </summary>
        private void OpenRestoreUI()
        {
            CoreStaticMembers.ologger.LogToFile("Open UI ENTER");

            //debug
            StackTrace t = new StackTrace();
            string s = string.Empty;
            foreach (StackFrame zz in t.GetFrames())
            {
                System.Reflection.MethodBase sf = zz.GetMethod();
                if (!sf.Name.Equals("vStartBackup"))
                {
                    s += string.Format("{0}::{1}", sf.ReflectedType != null ? sf.ReflectedType.Name : string.Empty,
                                       sf.Name) + Environment.NewLine;
                }
            }
            CoreStaticMembers.ologger.LogToFile(s);

            try
            {

                CoreStaticMembers.ologger.LogToFile("Entring dash lock");
                // When the call is re-posted with BeginInvoke and returns, the lock is released
                // before the queued call runs and takes it again.
                lock (DashBoardLock)
                {
                    // Stops a pending delayed open, because the window is being opened now and the
                    // timer would otherwise open it again.
                    if (_DelayStartTimer != null)
                    {
                        _DelayStartTimer.Stop();
                    }
                    if (_mainUi != null && _mainUi.Visible)
                    {
                        if (_mainUi.InvokeRequired)
                        {
                            CoreStaticMembers.ologger.LogToFile("Invoking on UI thread");
                            _mainUi.BeginInvoke(new OpenDashboardDelegate(OpenRestoreUI));
                            return;
                        }
                        // An already visible window is brought to the front unless it is still in
                        // hidden remote-restore loading.
                        if (!_isRemoteRestoreInit)
                        {
                            CoreStaticMembers.ologger.LogToFile("Setting as foreground");
                            _mainUi.WindowState = FormWindowState.Normal;
                            SetForegroundWindow(_mainUi.Handle);
                            _mainUi.Focus();
                        }
                        return;
                    }

                    if (_mainUi == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new UI instance");
                        // _bContinueRestore is read only here, so it affects only the first
                        // creation of the window; later opens reuse the same instance.
                        _mainUi = new RestoreForm(_bContinueRestore, null, false);
                        _mainUi.RestoreCompletedEvent += OnRestoreCompleted;
                        _mainUi.RestoreStartedEvent += OnRestoreStarted;
                        if (_isRemoteRestoreInit)
                        {
                            //open/restore automatically, don't show dashboard to user, just a trackbar popup
                            _mainUi.Visible = false;
                            _mainUi.IsRemoteRestoreInit = _isRemoteRestoreInit;
                        }
                    }

                    // A window created earlier may belong to another thread. In that case the
                    // whole open is retried on that thread, and its Show call must run there.
                    if (_mainUi.InvokeRequired)
                    {
                        CoreStaticMembers.ologger.LogToFile("Invoking on main UI thread #2");
                        _mainUi.BeginInvoke(new OpenDashboardDelegate(OpenRestoreUI));
                        return;
                    }

                    _mainUi.StartPosition = FormStartPosition.CenterScreen;
                    if (_isRemoteRestoreInit)
                    {
                        //open/restore automatically, don't show dashboard to user, just a trackbar popup
                        _mainUi.Visible = false;
                        // The window stays off the taskbar and minimized while loaded, so the
                        // restore can start without the user seeing the dashboard.
                        _mainUi.ShowInTaskbar = false;
                        //invisible but still loaded to be able to start restore
                        _mainUi.WindowState = FormWindowState.Minimized;
                    }
                    else
                        if (IsRemoteRestore)
                        {
                            CoreStaticMembers.ologger.LogToFile("Waking remote restore UI");
                            _mainUi.WakeRemoteRestoreUI();
                        }

                    CoreStaticMembers.ologger.LogToFile("Showing form");
                    _mainUi.Show();
                    CoreStaticMembers.ologger.LogToFile("Showing form - returned");

                    // Clearing the flag after the first show means the next open, for example from
                    // the tray, shows the window normally.
                    if (_isRemoteRestoreInit)
                    {
                        _isRemoteRestoreInit = false;
                        _mainUi.Visible = false;
                        _mainUi.Hide();
                    }

                }
            }
            finally
            {
                CoreStaticMembers.ologger.LogToFile("Open UI LEAVE");
            }
        }

        #endregion

        #region Inherited Overriden Methods

        /// <summary>
        /// Gets and sets Text caption for Tray icon.
        /// </summary>
        public sealed override string Text
        {
            // Sealed override that passes through to the base property; the constructor sets it
            // from the resource application name.
            get { return base.Text; }
            set { base.Text = value; }
        }

        #endregion

        #region Callbacks (Tray icon events)

        /// <summary>
        /// Reached from ClickTimeOut after a left click that no second click followed within the
        /// double-click time. The menu's window is made foreground first, then the menu appears at
        /// the current cursor position.
        /// </summary>
        private void ShowMenu(object sender, EventArgs e)
        {
            if (_trayIcon.ContextMenuStrip != null)
            {
                
                RestoreTray.Win32.SetForegroundWindow(
                    new HandleRef(_trayIcon.ContextMenuStrip, _trayIcon.ContextMenuStrip.Handle));
                _trayIcon.ContextMenuStrip.Show(Control.MousePosition.X, Control.MousePosition.Y);
            }
        }

        /// <summary>
        /// Shows a five-second informational balloon from the tray, unless shutdown has begun.
        /// </summary>
        private void CloseUIBalloon()
        {
            if (_bFormCLosing)
                return;
            _trayIcon.ShowBalloonTip(5000, GHelper.GetResourceString("APP_TITLE", true),
                                     GHelper.GetResourceString("IDS_RESTORE_CLOSE_BGRUN", true), ToolTipIcon.Info);
        }

        /// <summary>
        /// Clears and rebuilds the whole menu on each opening: a bold Open entry, five disabled
        /// progress lines and Exit. With no progress object the percentage reads 0 and the other
        /// lines read the not-available text.
        /// </summary>
        private void InitMenuEntries(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItem openUI;
            //first build menu's items
            _trayMenu.Items.Clear();
            openUI = _trayMenu.Items.Add(GHelper.GetResourceString("IDS_OPEN", true), null,
                                          OnOpenRestoreUI);
            openUI.Font = new Font(openUI.Font, openUI.Font.Style | FontStyle.Bold);
            _trayMenu.Items.Add("-");

            RestoreForm.RestoreProgress prg = GetProgress();

            //progress percent
            ToolStripItem ts1 = _trayMenu.Items.Add(string.Format("{0}: {1}%", GHelper.GetResourceString("IDS_LBL_RESTORE_PROGRESS", true), prg != null ? prg.ProgressPercentage : 0));
            ts1.Enabled = false;

            //finished/total files
            string files = prg != null
                           ? string.Format("{0}/{1}", prg.FinishedCount, prg.TotalCount)
                           : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
            ToolStripItem ts2 =
                _trayMenu.Items.Add(
                    string.Format("{0} {1}", GHelper.GetResourceString("LBL_RESTORED_TITLE", true), files));
            ts2.Enabled = false;

            //copied/total size
            string sizes = prg != null
                           ? string.Format("{0}/{1}", GHelper.SizeFormat(prg.FinishedSize), GHelper.SizeFormat(prg.TotalSize))
                           : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
            ToolStripItem ts3 =
                _trayMenu.Items.Add(
                    string.Format("{0} {1}", GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE", true), sizes));
            ts3.Enabled = false;

            //restore speed
            string speed = prg != null && prg.Speed > 0 ? string.Format("{0}", GHelper.SpeedFormat(prg.Speed)) : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
            ToolStripItem ts4 =
                _trayMenu.Items.Add(
                    string.Format("{0} {1}", GHelper.GetResourceString("LBL_SPEED_TITLE", true), speed));
            ts4.Enabled = false;

            //failed files
            string skip = prg != null
                           ? string.Format("{0}", prg.FailedCount)
                           : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
            ToolStripItem ts5 =
                _trayMenu.Items.Add(
                    string.Format("{0} {1}", GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE", true), skip));
            ts5.Enabled = false;

            _trayMenu.Items.Add("-");
            _trayMenu.Items.Add(GHelper.GetResourceString("TRAY_MENU_EXIT", true), null, OnExit);
            // Lets the menu open even though its items were replaced during the Opening event.
            e.Cancel = false;
        }

        /// <summary>
        /// A right click is left to the NotifyIcon, which opens the assigned ContextMenuStrip
        /// itself. A left click starts the double-click-length timer, and a double click cancels it
        /// in OnOpenRestoreUI.
        /// </summary>
        private void TrayClickHandler(object sender, EventArgs e)
        {
            MouseEventArgs me = (MouseEventArgs) e;
            if (me != null)
            {
                if (me.Button == MouseButtons.Right)
                {
                    return;
                }
                _clickTimer.Enabled = true;
                _clickTimer.Start();
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread, because this timer has no SynchronizingObject, so
        /// ShowMenu is invoked on the form's thread. Nothing is shown when the form has no handle
        /// yet.
        /// </summary>
        private void ClickTimeOut(object sender, EventArgs e)
        {
            _clickTimer.Stop();
            _clickTimer.Enabled = false;
            if (IsHandleCreated)
            {
                Invoke(new ShowMenuDelegate(ShowMenu), new[] {sender, e});
                return;
            }
        }

        #endregion

        #region Form overriden methods

        /// <summary>
        /// On form load event (see base member).
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            // Keeps the host form invisible and off the taskbar, so only the tray icon represents
            // the application.
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.

            base.OnLoad(e);
        }

        #endregion

        #region Other callbacks (other OnXXX callbacks)

        private delegate void OnExitDelegate(object sender, EventArgs e);

        /// <summary>
        /// Reached from the tray Exit entry and CloseAppEvent. From another thread it invokes
        /// itself synchronously on the form's thread, because ForceQuit may show a message box.
        /// </summary>
        public void OnExit(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                if (_delOnExit == null)
                {
                    _delOnExit = OnExit;
                }
                Invoke(_delOnExit, new[] {sender, e});
                return;
            }
            // If the user declines to abort a running restore, nothing changes and the application
            // keeps running.
            if (!ForceQuit(true))
                return;

            // Set before ExitApp so the polling thread and icon methods stop touching the tray
            // while the form closes.
            _bFormCLosing = true;
            ExitApp();
        }

        /// <summary>
        /// bIsUserExit is false for exits triggered by session end, suspend, denied access, a
        /// missing remote restore job file or the Shutdown arguments. Close raises FormClosing,
        /// which stops the polling thread and disposes the tray icon.
        /// </summary>
        public void ExitApp(bool bIsUserExit = true)
        {
                _trayIcon.Visible = false;
                _bIsUserExit = bIsUserExit;
                Close();
                Application.Exit();
        }

        private delegate void OpenDashDelegate(object sender, EventArgs e);

        /// <summary>
        /// Shared by the double click, the Open menu entry and the delay timer, which passes null
        /// arguments. It re-posts itself to the form's thread without waiting, then cancels any
        /// pending single-click menu.
        /// </summary>
        private void OnOpenRestoreUI(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new OpenDashDelegate(OnOpenRestoreUI), new[] {sender, e});
                return;
            }
            _clickTimer.Stop();
            _clickTimer.Enabled = false;
            OpenRestoreUI();
        }

        #endregion

        #region Helpers

        #region power managment helpers

        /// <summary>
        /// Flags values that OnRestoreStarted combines with a bitwise OR for
        /// SetThreadExecutionState. ES_DISPLAY_REQUIRED is declared but not combined here.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        #endregion

        /// <summary>
        /// Window message and power-event identifiers that WndProc compares against m.Msg and
        /// m.WParam; only PBT_APMSUSPEND among the PBT values is acted on.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;

        private const int WM_ENDSESSION = 0x0016;

        private const int WM_POWERBROADCAST = 536;

        //WPARAM
        private const int PBT_APMQUERYSUSPEND = 0;
            //Requests permission to suspend (enter sleep mode). This message can be used by applications to prepare for suspend mode.
        private const int PBT_APMRESUMESUSPEND = 7;

        //Resuming from suspend mode. An application will only receive this message if it has received an earlier PBT_APMSUSPEND message.
        private const int PBT_APMQUERYSTANDBY = 1;

        //Requests permission to suspend (enter sleep mode) without notifying applications.
        private const int PBT_APMQUERYSUSPENDFAILED = 2;

        //Indicates the BIOS has denied the previous PBT_APMQUERYSUSPEND request.
        private const int PBT_APMQUERYSTANDBYFAILED = 3;

        //Indicates the BIOS has denied the previous PBT_APMQUERYSTANDBY request.
        private const int PBT_APMSUSPEND = 4;

        //Notifies applications that the system is entering sleep mode.
        private const int PBT_APMSTANDBY = 5;

        //Notifies applications that the system has left sleep mode.
        private const int PBT_APMRESUMECRITICAL = 6;

        //Resuming from suspend mode caused by the occurrence of a critical suspend event.
        private const int PBT_APMRESUMESTANDBY = 8;

        //Board-level (main logic board only) softwareinitiated suspend event. New device drivers should use the PBT_APMRESUMESUSPEND message. Only applications designed to receive a message with the wParam value of PBT_APMRESUMECRITICAL should process this event. Available starting with Windows Server 2003 and Windows XP with SP2, but not in Windows Vista or later or Windows XP before SP2.
        private const int PBTF_APMRESUMEFROMFAILURE = 1;

        //Notifies applications that the system has resumed operation due to suspension caused by an error. An application may receive this event only if the system was in an unattended mode or if the system resumed without user interaction.
        private const int PBT_APMBATTERYLOW = 9;

        //Notifies applications that the battery power is low.
        private const int PBT_APMPOWERSTATUSCHANGE = 10;

        //Notifies applications of a change in the power status of the computer, such as a switch from battery power to A/C. The system also broadcasts this event when remaining battery power slips below the threshold specified by the user or if the battery power changes by a specified percentage. Applications should not assume that the lParam and wParam parameters are valid for all Windows operating systems. Instead, applications should use the GetSystemPowerStatus function to determine the power status.
        private const int PBT_APMOEMEVENT = 11;

        //Notifies applications that the APM BIOS has signaled an APM OEM event.
        private const int PBT_APMRESUMEAUTOMATIC = 18;

        //Notifies applications that the computer has woken automatically to handle an event. An application will not generally be notified of the event unless it has requested notification by calling RegisterSuspendResumeNotification with the DEVICE_NOTIFY_WINDOW_HANDLE flag. However, if a user is logged in, the user notification of resume will open. Applications should determine whether a critical event has occurred and either continue to sleep or take appropriate action. This event can occur without a corresponding PBT_APMSUSPEND or PBT_APMSTANDBY event due to critical battery suspension.

        private const int BROADCAST_QUERY_DENY = 1112363332; //Using this values ensures that Suspend doesn't occur.
        //Returning this tells any other app who has requested notification that nope you can't presently suspend

        #endregion


        #region WndProc

        protected override void WndProc(ref Message m)
        {
            // Logged ahead of the switch so that every query-end-session message is recorded,
            // including those ignored after a user exit.
            if (m.Msg == WM_QUERYENDSESSION)//WM_QUERYENDSESSION
                //User is shutting machine down explicity or via update and we need to close the app somehow
            {
                CoreStaticMembers.ologger.LogToFile("********************** RECEIVED END SESSION MESSAGE *************************************");
            }

            switch (m.Msg)
            {

                case 74: //WM_COPYDATA
                    //Message from power event was trigrrte, so lets read the string 
                    Dalvonia.MessageHelper.COPYDATASTRUCT segClass = new Dalvonia.MessageHelper.COPYDATASTRUCT();
                    Type t = segClass.GetType();
                    segClass = (Dalvonia.MessageHelper.COPYDATASTRUCT)m.GetLParam(t);
                    string data = segClass.lpData;
                    CoreStaticMembers.ologger.LogToFile(" ************************************************** Message Received from power event  ************************************************** " + data);
                    if (_DelayStartTimer == null || !_DelayStartTimer.Enabled)
                    {
                        ExecuteAction(data);
                    }
                    break;

                // Both end-session messages are handled without calling base.WndProc. A result of
                // 1 lets the session end, and the app closes itself with the prompt suppressed
                // unless a user exit is already under way.
                case WM_QUERYENDSESSION: //WM_QUERYENDSESSION
                case WM_ENDSESSION: //WM_ENDSESSION
                    //User is shutting machine down explicity or via update and we need to close the app somehow
                    if (!_bIsUserExit)
                    {
                        CoreStaticMembers.ologger.LogToFile("Session END received");
                        ForceQuit();
                        _bFormCLosing = true;
                        ExitApp(false);
                    }
                    m.Result = new IntPtr(1);
                    break;

                // Only PBT_APMSUSPEND is acted on; other power events fall through with no result
                // set and without calling base.WndProc.
                case WM_POWERBROADCAST: //WM_POWERBROADCAST
                    CoreStaticMembers.ologger.LogToFile("PowerBroadcast message received");
                    IntPtr wParam = m.WParam;
                    int eventId = wParam.ToInt32();
                    switch (eventId)
                    {
                        case PBT_APMSUSPEND: //4
                            //If the system is running a critical operation we can actually stop the shutdown.
                            if (_restoreStarted)
                            {
                                // While a restore has started, the deny value is returned as the
                                // result. Otherwise the restore window is closed without a prompt
                                // and the application exits.
                                m.Result = new IntPtr(BROADCAST_QUERY_DENY);
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogToFile("Machine being suspended, aborting restore");
                                ForceQuit();
                                _bFormCLosing = true;
                                ExitApp(false);
                            }
                            break;
                    }
                    break;

                // All other messages, including normal form and tray traffic, go to the base form.
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// On form load event (see base member).
        /// </summary>
        /// <param name="sender">source of this event</param>
        /// <param name="e">event data</param>
        private void RestoreTrayLoad(object sender, EventArgs e)
        {
            // Startup entry point for command handling, run once when the hidden form loads.
            DoExcuteAction();
        }

        #endregion

        #region Util

        /// <summary>
        /// Splits a raw command line into arguments with shell quoting, for example a "b c" becomes
        /// two entries, a and b c. A null result from the native call raises a Win32Exception built
        /// from the last error.
        /// </summary>
        public string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            var argv = CommandLineToArgvW(commandLine, out argc);
            if (argv == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    // Entry i of the native pointer array sits at byte offset i times the pointer
                    // size, 8 bytes per entry in a 64-bit process.
                    var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }

                return args;
            }
            finally
            {
                // The single native block is released in finally, even if reading a string fails.
                Marshal.FreeHGlobal(argv);
            }
        }

        /// <summary>
        /// Cancels a pending delayed open before opening, so the window is not opened a second time
        /// when the timer fires.
        /// </summary>
        public void ShowUIPublic()
        {
            if (_DelayStartTimer != null)
            {
                _DelayStartTimer.Stop();
            }
            _openMainUIHandler();
        }

        /// <summary>
        /// Replaces the stored arguments with those parsed from the given string and reruns
        /// DoExcuteAction, so the access check and branch choice apply again.
        /// </summary>
        public void ExecuteAction(string args = "")
        {
            _commandLine = new Arguments(CommandLineToArgs(args));

            //try show imidietly
            DoExcuteAction(false);
                
        }

        /// <summary>
        /// A previous job counts as present only when both the database file and the XML file exist
        /// in the restore job folder.
        /// </summary>
        private bool IsPreviousCSJobExist()
        {
            string dbPath = Path.Combine(_settingsObj._DalvoniaPaths.CSRestoreJobPath, Settings.DalvoniaCSRestoreDBName);
            string xmlPath = Path.Combine(_settingsObj._DalvoniaPaths.CSRestoreJobPath, Settings.DalvoniaCSRestoreXmlName);
            return File.Exists(dbPath) && File.Exists(xmlPath);
        }
        /// <summary>
        /// Sets the continue flag to true whenever it is called; both callers call it only after
        /// IsPreviousCSJobExist returns true.
        /// </summary>
        private void DetermineUserContinuePref()
        {
                _bContinueRestore = true;
            
            return;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Disabling the timer first keeps AutoReset from firing it
        /// again every three minutes, and OnOpenRestoreUI then moves to the form's thread.
        /// </summary>
        void _DelayStartTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CoreStaticMembers.ologger.LogToFile("Delay start elapsed... Sending open UI event");
            _DelayStartTimer.Enabled = false;
            OnOpenRestoreUI(null, null);
        }
        /// <summary>
        /// While the restore window is visible the access check is skipped, unless bypassUICheck
        /// forces it; otherwise ClientAccess decides.
        /// </summary>
        public bool AllowAccess(bool bypassUICheck = false)
        {
            if (_mainUi != null && _mainUi.Visible && !bypassUICheck)
                return true;
            bool retVal = ClientAccess.Instance().AllowAccess(true);
            return retVal;
        }
        /// <summary>
        /// The branches are checked in order: Show, RR or no arguments opens now, then CR, then
        /// Delay, then Shutdown. Arguments matching none of these leave the tray running with
        /// nothing opened.
        /// </summary>
        private void DoExcuteAction(bool bNewInstance = true)
        {

            //MUST VERIFY ACCESSS FIRST, cause otherwise starting quavanix.exe by any user will be granted with no prompt for administrator password
            if ((_commandLine["PCA"] == null) && (_commandLine["Shutdown"] == null) && (_commandLine["ShutdownSrv"] == null) && !Dalvonia.PIN.ClientAccess.Instance().AllowAccess(true))
            {
                ExitApp(false);
                return;
            }

                // This null branch and the else below open the window after checking for a
                // previous job, like the Show case.
                if (_commandLine != null)
                {

                    if (_commandLine["Show"] != null || _commandLine["RR"] != null || _commandLine.GetCount() == 0)
                    {
                        // RR needs the remote restore info file; without it the error is logged
                        // and the app exits without a user-exit flag.
                        if (_commandLine["RR"] != null &&
                            !File.Exists(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath))
                        {
                            CoreStaticMembers.ologger.LogError("Remote restore command with no job file");
                            ExitApp(false);
                            return;
                        }
                        if (_commandLine["RR"] != null)
                        {
                            _isRemoteRestoreInit = true;
                            IsRemoteRestore = true;
                        }
                        else
                        {
                            //delete remote restore file if exist
                            try
                            {
                                File.Delete(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        //if continue button detected and user said yes to resume, then just show continue button will handle this
                        if (IsPreviousCSJobExist())
                        {
                            DetermineUserContinuePref();
                        }

                        _openMainUIHandler();

                    }
                    else if (_commandLine["CR"] != null)
                    {
                        // CR continues only when both previous job files exist; otherwise the
                        // window opens with continue off.
                        _bContinueRestore = IsPreviousCSJobExist();
                        _openMainUIHandler();
                    }
                    else if (_commandLine["Delay"] != null)
                    {
                        _bContinueRestore = IsPreviousCSJobExist();
                        // A Delay request arms a timer only when none is running, so repeated
                        // Delay commands do not restart the countdown. The interval is 3 x 60 x
                        // 1000 = 180000 ms.
                        if (_DelayStartTimer == null || !_DelayStartTimer.Enabled)
                        {
                            _DelayStartTimer = null;
                            _DelayStartTimer = new System.Timers.Timer(3 * 60 * 1000);
                            _DelayStartTimer.Elapsed += _DelayStartTimer_Elapsed;
                            _DelayStartTimer.Enabled = true;
                            _DelayStartTimer.AutoReset = true;
                        }
                    }
                    else if (_commandLine["Shutdown"] != null || _commandLine["ShutdownSrv"] != null)
                    {
                        ExitApp(false);
                    }
                }
                else
                {
                    //if continue button detected and user said yes to resume, then just show continue button will handle this
                    if (IsPreviousCSJobExist())
                    {
                        DetermineUserContinuePref();
                    }
                    _openMainUIHandler();
                }
        }

        /// <summary>
        /// Stops the polling thread and waits for it before disposing the tray icon, so the thread
        /// does not touch a disposed icon. Application.Exit is called here only when the close did
        /// not already come from it.
        /// </summary>
        private void RestoreTray_FormClosing(object sender, FormClosingEventArgs e)
        {
            _bFormCLosing = true;
            if (_StatusUpdateThread != null)
            {
                _StatusUpdateThread.Abort();
                _StatusUpdateThread.Join();
            }
            _trayIcon.Dispose();
            try
            {
                if (e.CloseReason != CloseReason.ApplicationExitCall) //Application.Exit closes this form again
                    Application.Exit();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Passed to the RestoreForm constructor when OpenRestoreUI first creates the window.
        /// </summary>
        private bool _bContinueRestore;

        /// <summary>
        /// Tray dll wrapper class (see win32 docs for more info)
        /// </summary>
        public static class Win32
        {
            /// <summary>
            /// Unwraps the HandleRef and forwards the raw handle; ShowMenu uses it to make the
            /// menu's window foreground.
            /// </summary>
            public static bool SetForegroundWindow(HandleRef hWnd) { return GMessageBox.Win32.SetForegroundWindow(hWnd.Handle); }
        }

        #region Designer Generated Code

        /// <summary>
        /// Release all resources used by this object.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer component container, then lets the base form release its own
            // resources.
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// This method is required for Designer support - do not modify the contents
        /// of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // RestoreTray
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 262);
            Name = "RestoreTray";
            Text = "Form1";
            FormClosing += RestoreTray_FormClosing;
            Load += RestoreTrayLoad;
            ResumeLayout(false);
        }


        #endregion

        /// <summary>
        /// Matches ShowMenu's signature, so ClickTimeOut can pass the timer's sender and event
        /// arguments through Invoke.
        /// </summary>
        private delegate void ShowMenuDelegate(object sender, EventArgs e);

        /// <summary>
        /// Parameterless delegate used to marshal SetNormalState, OnRestoreStarted and
        /// OnRestoreCompleted onto the form's thread.
        /// </summary>
        private delegate void VoidDelegate();

        public delegate void CloseUIDelegate();

        public delegate void CloseAppDelegate(object sender, EventArgs e);

        /// <summary>
        /// Type of EventOpenMainUI and of the delegate that OpenRestoreUI uses to re-post itself to
        /// the window's thread.
        /// </summary>
        public delegate void OpenDashboardDelegate();
    }
}
